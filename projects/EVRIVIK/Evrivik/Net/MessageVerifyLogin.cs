using System;

namespace Evrivik.Net
{
    /// <summary>
    /// SCTP login verification message
    /// </summary>
    public class MessageVerifyLogin : IMessage
    {
        private String _username;
        private String _password;

        /// <summary>
        /// The username to verify against the EVRIVIK Administration System.
        /// </summary>
        public String Username
        {
            get { return _username; }
            set { _username = value; }
        }

        /// <summary>
        /// The password to verify against the EVRIVIK Administration System.
        /// </summary>
        public String Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public MessageVerifyLogin()
        {
        }

        /// <summary>
        /// Constructor with paramaters.
        /// </summary>
        /// <param name="username">The username to verify against the EVRIVIK Administration System.</param>
        /// <param name="password">The password to verify against the EVRIVIK Administration System.</param>
        public MessageVerifyLogin(String username, String password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Internal constructor with parameters
        /// </summary>
        /// <param name="client">Client object</param>
        public MessageVerifyLogin(SctpClient client)
        {
            // Unlike the other client constructors this one is public. It reads at once, so the
            // type tag must already have been consumed.
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.VerifyLogin; }
        }

        /// <summary>
        /// Receive login verification message.
        /// </summary>
        /// <param name="client">Evrivik client.</param>
        public void Receive(SctpClient client)
        {
            _username = client.Client.ReadString();
            _password = client.Client.ReadString();
        }

        /// <summary>
        /// Send login verification message.
        /// </summary>
        /// <param name="client">Evrivik client.</param>
        public void Send(SctpClient client)
        {
            // Both strings are written exactly as they are set. This class does not check or
            // change either value.
            client.Client.Write(MessageType.VerifyLogin);
            client.Client.Write(_username);
            client.Client.Write(_password);
            client.Client.Send();
        }
    }
}
