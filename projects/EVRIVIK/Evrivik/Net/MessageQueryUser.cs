/*
 * Carries one username. Send writes the QueryUser tag and the username and flushes them together.
 * Receive reads only the username, because the tag came before it on the wire.
 */
namespace Evrivik.Net
{
    public class MessageQueryUser : IMessage
    {
        /// <summary>
        /// The parameterless constructor leaves this null, unlike the string fields of several
        /// sibling messages that start empty.
        /// </summary>
        private string _username;

        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        public MessageQueryUser()
        {
        }

        public MessageQueryUser(string username)
        {
            _username = username;
        }

        public MessageQueryUser(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.QueryUser; }
        }

        public void Receive(SctpClient client)
        {
            _username = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.QueryUser);
            client.Client.Write(_username);
            client.Client.Send();
        }

        #endregion
    }
}
