/*
 * Carries a single string in both directions. Send writes the Eula type tag, then the string, and
 * flushes both with one Send call. Receive reads only the string, so the tag must already have
 * been read off the stream before it runs.
 */
namespace Evrivik.Net
{
    public class MessageEula : IMessage
    {
        public string Eula
        {
            get { return _eula; }
            set { _eula = value; }
        }

        /// <summary>
        /// Starts empty, so an instance built with the parameterless constructor sends an empty
        /// string.
        /// </summary>
        private string _eula = "";

        public MessageEula()
        {
        }

        public MessageEula(string eula)
        {
            _eula = eula;
        }

        public MessageEula(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.Eula; }
        }

        public void Receive(SctpClient client)
        {
            _eula = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.Eula);
            client.Client.Write(_eula);
            client.Client.Send();
        }

        #endregion
    }
}
