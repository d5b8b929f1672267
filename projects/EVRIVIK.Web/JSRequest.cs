/*
 * Parses a client request string into a URL-decoded command and a collection of URL-decoded
 * parameters, splitting on any of the given delimiter characters.
 */
using System;


using System.Web;

using EVRIVIK.Common;

namespace EVRIVIK.Web
{
    public class JSRequest
    {
        private readonly string m_Command = "";
        private readonly NameValueCollectionAssistant m_Parameters = new NameValueCollectionAssistant("");

        /// <summary>
        /// With the defaults, "save|id=5" gives command "save" and parameters "id=5"; "id=5" alone
        /// gives parameters and the default command; "save" alone gives only the command.
        /// </summary>
        public JSRequest(string requestString, string strDelims="|:", string strDefaultCommand="")
        {
            string[] parts = requestString.Split(strDelims.ToCharArray());

            string strCommand = "";
            string strParameters = "";

            // Parts after the second are ignored.
            if(parts.Length > 1)
            {
                strCommand = parts[0];
                strParameters = parts[1];
            }
            else if(parts[0].IndexOf('=') != -1)
            {
                strParameters = parts[0];
            }
            else
            {
                strCommand = parts[0];
            }

            // if no command, set it to default
            if(String.IsNullOrEmpty(strCommand))
            {
                strCommand = strDefaultCommand;
            }

            // decode what should be a URL String
            m_Command = HttpUtility.UrlDecode(strCommand);

            // split out the parameters
            if(!String.IsNullOrEmpty(strParameters))
            {
                m_Parameters = new NameValueCollectionAssistant(strParameters);
                // Decoding happens only after both splits, so a percent-encoded '|' or ':' stays
                // inside its value; the cache is reset once every value has been rewritten.
                foreach(string strKey in m_Parameters.Collection.AllKeys)
                {
                    m_Parameters.Collection[strKey] = HttpUtility.UrlDecode(m_Parameters.Collection[strKey]);
                }
                m_Parameters.ResetCache();
            }
        }

        public string Command
        {
            get
            {
                return m_Command;
            }
        }

        public NameValueCollectionAssistant Parameters
        {
            get
            {
                return m_Parameters;
            }
        }
    }
}
