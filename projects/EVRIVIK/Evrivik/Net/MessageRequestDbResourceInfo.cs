/*
 * Asks a peer over an SctpClient for information about a named database resource. Send writes the
 * RequestDbResourceInfo type tag and the name, then flushes. Receive, also run by the SctpClient
 * constructor, reads back only the name.
 */
#region Using Directives


using Evrivik;
#endregion

namespace Evrivik.Net
{
    public class MessageRequestDbResourceInfo : IMessage
    {
        /// <summary>
        /// Starts as an empty string, so an instance built with the parameterless constructor still
        /// has a string to write as the name.
        /// </summary>
        private string _resourceName = "";

        public string ResourceName
        {
            get { return this._resourceName; }
            set { this._resourceName = value; }
        }

        internal MessageRequestDbResourceInfo()
        {

        }

        internal MessageRequestDbResourceInfo(string resourceName)
        {
            this._resourceName = resourceName;
        }

        internal MessageRequestDbResourceInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get
            {
                return MessageType.RequestDbResourceInfo;
            }
        }

        public void Receive(SctpClient client)
        {
            this._resourceName = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.RequestDbResourceInfo);
            client.Client.Write(this._resourceName);
            client.Client.Send();
        }

        #endregion
    }
}
