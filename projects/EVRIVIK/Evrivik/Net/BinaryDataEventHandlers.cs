namespace Evrivik.Net
{
    /// <summary>
    /// Progress of a chunked transfer: bytes done so far out of total.
    /// </summary>
    public delegate void BinaryDataReceivedEventHandler(object sender, int bytes, int total);

    public delegate void BinaryDataSentEventHandler(object sender, int bytes, int total);
}
