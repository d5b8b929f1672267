/*
 * Asks a peer over an SctpClient for a database resource list, keyed by an application string.
 * Send writes the RequestDbResourceList type tag and the application, then flushes. The SctpClient
 * constructor fills the application through Receive.
 */
#region Using Directives


using Evrivik;
#endregion

namespace Evrivik.Net
{
    public class MessageRequestDbResourceList : IMessage
    {
        private string _application = "";

        public string Application
        {
            get { return this._application; }
            set { this._application = value; }
        }

        internal MessageRequestDbResourceList()
        {

        }

        internal MessageRequestDbResourceList(string application)
        {
            this._application = application;
        }

        internal MessageRequestDbResourceList(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get
            {
                return MessageType.RequestDbResourceList;
            }
        }

        /// <summary>
        /// Reads the one string field. The type tag that Send writes ahead of it is not read here,
        /// so it must already have been consumed.
        /// </summary>
        public void Receive(SctpClient client)
        {
            this._application = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.RequestDbResourceList);
            client.Client.Write(this._application);
            client.Client.Send();
        }

        #endregion
    }
}
