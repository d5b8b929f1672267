/*
 * Carries one directory name over an SctpClient connection. Send writes the DirectoryName type
 * tag, then the name, then calls Send; Receive reads only the name string. The reader must
 * therefore consume the tag before calling Receive or the SctpClient constructor.
 */
using System;

namespace Evrivik.Net
{
    public class MessageDirectoryName : IMessage
    {
        #region Properties

        /// <summary>
        /// 目录名称
        /// </summary>
        private String _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        #endregion Properties


        /// <summary>
        /// Leaves the name null until Name is set or Receive runs.
        /// </summary>
        internal MessageDirectoryName()
        {
        }

        internal MessageDirectoryName(String name)
        {
            _name = name;
        }

        /// <summary>
        /// Reads the name straight away, so the type tag must already be read off the stream.
        /// </summary>
        internal MessageDirectoryName(SctpClient client)
        {
            Receive(client);
        }


        #region IMessage 成员

        /// <summary>
        /// 返回消息类型为DirectoryName
        /// </summary>
        public MessageType MessageType
        {
            get { return MessageType.DirectoryName; }
        }

        /// <summary>
        /// 通过客户端接收目录名称
        /// </summary>
        public void Receive(SctpClient client)
        {
            _name = client.Client.ReadString();
        }

        /// <summary>
        /// 通过客户端发送目录名称
        /// </summary>
        public void Send(SctpClient client)
        {
            // Tag goes first so the receiver can choose the message class before reading the name.
            client.Client.Write(MessageType.DirectoryName);
            client.Client.Write(_name);
            client.Client.Send();
        }

        #endregion

       
    }
}
