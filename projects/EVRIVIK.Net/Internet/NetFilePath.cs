using System;

namespace EVRIVIK.Net.Internet
{
    /// <summary>
    /// The address of a NetFile: the protocol settings parsed from it and the path they use.
    /// An address whose protocol is not supported keeps no settings, and its Protocol is Undefined.
    /// </summary>
    public class NetFilePath
    {
        protected NetFile.Settings m_Settings;
        protected string m_Path;

        public NetFilePath(string strFullPath)
        {
            try
            {
                m_Settings = NetFile.ParseURI(strFullPath, out m_Path);
            }
            catch (NotSupportedException)
            {
                m_Path = strFullPath;
            }
        }

        internal NetFilePath(string strFullPath, NetFile.Settings settings)
        {
            m_Settings = settings;
            m_Path = strFullPath;
        }

        public NetFilePath(NetFile.AccessProtocol protocol, string strFullPath)
        {
            m_Settings = NetFile.ParseURI(protocol, strFullPath, out m_Path);
        }

        public string Path
        {
            get { return m_Path; }
        }

        public NetFile.AccessProtocol Protocol
        {
            get
            {
                if (m_Settings != null)
                {
                    return m_Settings.Protocol;
                }
                return NetFile.AccessProtocol.Undefined;
            }
        }

        /// <summary>
        /// Lets the protocol settings complete the path, e.g. a relative file name with the root location
        /// </summary>
        public void NormalizePath()
        {
            if (m_Settings == null)
            {
                throw new NotSupportedException(
                    "The requested protocol is unrecognized or unsupported.");
            }
            m_Path = m_Settings.NormalizePath(m_Path);
        }
    }
}
