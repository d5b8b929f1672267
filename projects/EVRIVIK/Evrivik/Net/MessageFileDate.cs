/*
 * Pairs a file name with one date. Send writes the FileDate tag, the name and the date and flushes
 * them together. Receive reads the name and the date back in that same order and leaves the tag to
 * the caller.
 */
using System;

namespace Evrivik.Net
{
    public sealed class MessageFileDate : IMessage
    {
        public DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        public string File
        {
            get { return _file; }
            set { _file = value; }
        }

        /// <summary>
        /// Defaults to the moment the instance is created, so an instance built without a date
        /// sends that time.
        /// </summary>
        private DateTime _date = DateTime.Now;
        private string _file = "";

        internal MessageFileDate()
        {
        }

        internal MessageFileDate(string file, DateTime date)
        {
            _file = file;
            _date = date;
        }

        internal MessageFileDate(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.FileDate; }
        }

        public void Receive(SctpClient client)
        {
            _file = client.Client.ReadString();
            _date = client.Client.ReadDate();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.FileDate);
            client.Client.Write(_file);
            client.Client.Write(_date);
            client.Client.Send();
        }

        #endregion
    }
}
