/*
 * Carries a database resource's name and size as a network message over an SctpClient. Send writes
 * the DbResourceInfo type tag, then the name and size, and flushes with Send. Receive, which the
 * SctpClient constructor also calls, reads back only the name and size.
 */
#region Using Directives


using Evrivik;
#endregion

namespace Evrivik.Net
{
    public sealed class MessageDbResourceInfo : IMessage
    {
        private string _resName;

        private int _size;

        #region Public Properties

        public string ResourceName
        {
            get { return this._resName; }
            set { this._resName = value; }
        }

        public int Size
        {
            get { return this._size; }
            set { this._size = value; }
        }

        #endregion

        #region Constructors

        internal MessageDbResourceInfo()
        {

        }

        internal MessageDbResourceInfo(string resName)
        {
            this._resName = resName;
        }

        internal MessageDbResourceInfo(SctpClient client)
        {
            Receive(client);
        }

        #endregion

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.DbResourceInfo; }
        }

        /// <summary>
        /// Reads in the same order Send writes, a string and then an Int32. The type tag is not
        /// read here, so it must already have been taken off the stream before this is called.
        /// </summary>
        public void Receive(SctpClient client)
        {
            this._resName = client.Client.ReadString();
            this._size = client.Client.ReadInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.DbResourceInfo);

            client.Client.Write(this._resName);
            client.Client.Write(this._size);

            client.Client.Send();
        }

        #endregion
    }
}
