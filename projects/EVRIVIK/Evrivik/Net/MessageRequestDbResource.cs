/*
 * Asks a peer over an SctpClient for a database resource by name. Send writes the
 * RequestDbResource type tag and the name, then flushes; the SctpClient constructor fills the name
 * by calling Receive.
 */
#region Using Directives


using Evrivik;
#endregion

namespace Evrivik.Net
{
    public class MessageRequestDbResource : IMessage
    {
        private string _resourceName;

        public string ResourceName
        {
            get { return _resourceName; }
            set { _resourceName = value; }
        }

        internal MessageRequestDbResource()
        {

        }

        internal MessageRequestDbResource(string resourceName)
        {
            this._resourceName = resourceName;
        }

        internal MessageRequestDbResource(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.RequestDbResource; }
        }

        /// <summary>
        /// Reads only the name. The type tag that Send writes first must already have been taken
        /// off the stream before this runs.
        /// </summary>
        public void Receive(SctpClient client)
        {
            this._resourceName = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.RequestDbResource);
            client.Client.Write(this._resourceName);
            client.Client.Send();
        }

        #endregion
    }
}
