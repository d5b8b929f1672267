using System;
using System.IO;
using System.Net;

namespace EVRIVIK.Net.Internet
{
    /// <summary>
    /// Downloads files from one FTP folder (FtpWebRequest)
    /// </summary>
    public class FtpClient
    {
        private Uri m_Folder;
        private NetworkCredential m_Credentials;

        public FtpClient(Uri folder, string strUser, string strPassword)
        {
            m_Folder = folder;
            if (!String.IsNullOrEmpty(strUser))
            {
                m_Credentials = new NetworkCredential(strUser, strPassword);
            }
        }

        public void DownloadFile(string strLocalPath, string strRemoteName)
        {
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(
                m_Folder.AbsoluteUri.TrimEnd('/') + "/" + strRemoteName);
            req.Method = WebRequestMethods.Ftp.DownloadFile;
            if (m_Credentials != null)
            {
                req.Credentials = m_Credentials;
            }

            using (WebResponse resp = req.GetResponse())
            using (Stream stm = resp.GetResponseStream())
            using (FileStream fs = File.Create(strLocalPath))
            {
                stm.CopyTo(fs);
            }
        }
    }
}
