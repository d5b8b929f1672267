namespace Evrivik.Net
{
    /// <summary>
    /// A message of the SC Tool protocol: Send writes its tag and body, Receive reads the body
    /// after SctpClient.WaitForMessage has read the tag.
    /// </summary>
    public interface IMessage
    {
        MessageType MessageType { get; }

        void Send(SctpClient client);

        void Receive(SctpClient client);
    }
}
