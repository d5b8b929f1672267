namespace Evrivik.Net
{
    /// <summary>
    /// Request XCal firmwawre version message.  This message is sent by XCal in the handshake to
    /// request the version number for the latest XCal firmware that SC Tool has.
    /// </summary>
    public class RequestXCalFirmwareVersion
    {
        /// <summary>
        /// The class has no fields and does not implement IMessage, so it carries no payload.
        /// </summary>
        public RequestXCalFirmwareVersion()
        {
        }
    }
}
