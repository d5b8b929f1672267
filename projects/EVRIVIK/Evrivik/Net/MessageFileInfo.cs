/*
 * Describes a file without its contents: a name, creation and modification dates, and a size. Send
 * writes the FileInfo tag and the four fields and flushes them at once. Receive reads the four
 * fields in the same order, so adding or moving a field means changing both methods together.
 */
using System;

namespace Evrivik.Net
{
    public class MessageFileInfo : IMessage
    {
        private string _name;
        private DateTime _created;
        private DateTime _modified;
        /// <summary>
        /// Held as a long and sent as Int64, unlike the int byte count MessageFile uses, so it can
        /// describe sizes above int.MaxValue.
        /// </summary>
        private long _size;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public DateTime Created
        {
            get { return _created; }
            set { _created = value; }
        }

        public DateTime Modified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        public long Size
        {
            get { return _size; }
            set { _size = value; }
        }

        internal MessageFileInfo()
        {
        }

        internal MessageFileInfo(string name, DateTime created, DateTime modified, long size)
        {
            _name = name;
            _created = created;
            _modified = modified;
            _size = size;
        }

        /// <summary>
        /// Reads every field off the client during construction, so the object is complete once the
        /// constructor returns.
        /// </summary>
        internal MessageFileInfo(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.FileInfo; }
        }

        public void Receive(SctpClient client)
        {
            _name = client.Client.ReadString();
            _created = client.Client.ReadDate();
            _modified = client.Client.ReadDate();
            _size = client.Client.ReadInt64();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.FileInfo);
            client.Client.Write(_name);
            client.Client.Write(_created);
            client.Client.Write(_modified);
            client.Client.Write(_size);
            client.Client.Send();
        }

        #endregion
    }
}
