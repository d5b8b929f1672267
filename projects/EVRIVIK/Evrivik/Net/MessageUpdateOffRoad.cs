using System;

namespace Evrivik.Net
{
    public sealed class MessageUpdateOffRoad : IMessage
    {
        private String _serialNumber = "";
        private Boolean _worked;

        /// <summary>
        /// Serial Number
        /// </summary>
        public String SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        /// <summary>
        /// Worked
        /// </summary>
        public Boolean Worked
        {
            get { return _worked; }
            set { _worked = value; }
        }

        /// <summary>
        /// Internal default constructor
        /// </summary>
        internal MessageUpdateOffRoad()
        {
        }

        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        /// <param name="serialNumber">Serial number</param>
        internal MessageUpdateOffRoad(String serialNumber)
        {
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        /// <param name="serialNumber">Serial number</param>
        /// <param name="worked">Worked uploaded from scdm</param>
        internal MessageUpdateOffRoad(String serialNumber, Boolean worked)
        {
            _serialNumber = serialNumber;
            _worked = worked;
        }

        /// <summary>
        /// Internal constructor with paramaters
        /// </summary>
        /// <param name="client">Client objet</param>
        internal MessageUpdateOffRoad(SctpClient client)
        {
            Receive(client);
        }

        /// <summary>
        /// Message Type
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.UpdateOffRoad; }
        }

        /// <summary>
        /// Receive message
        /// </summary>
        /// <param name="client">Client from which to receive message</param>
        public void Receive(SctpClient client)
        {
            _serialNumber = client.Client.ReadString();
            _worked = client.Client.ReadInt32() != 0;
        }

        /// <summary>
        /// Send message
        /// </summary>
        /// <param name="client">Client to which the message is sent</param>
        public void Send(SctpClient client)
        {
            client.Client.Write(MessageType.UpdateOffRoad);
            client.Client.Write(_serialNumber);
            client.Client.Write(_worked ? 1 : 0);
            client.Client.Send();
        }
    }
}
