namespace EVRIVIK.Logging.Output
{
    using System;
    using System.Web;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Mail;
    using System.Text;

    using EVRIVIK.Instrumentation;
    using EVRIVIK.Security.Crypt;

    using EVRIVIK.Common;

    /// <summary>
    ///     Allow writing a message as an e-mail and deliver it (over the internet or a pickup folder)
    /// </summary>
    /// <remarks>
    ///     This is not a production worthy area because there is no
    ///     back-prssure mechanism - in effect any number of e-mails can be sent with apparently no limit. This can lead
    ///     to a an e-mail storm for which no end is in sight.
    /// <para>
    ///     We do no return acknowledgments such as Read Receipt, Delivery Date etc.
    /// </para>
    /// <para>
    ///     This is implemented in the spirit that we expect to write barely a handful of these messages - because we should
    ///     not allow more than a handful to be sent on any given day for a given application
    /// </para>
    /// </remarks>
    public class EmailWriter : IWriter
    {
        private string m_BodyPrefix = "";
        private string m_BodySuffix = "";

        private SmtpDeliveryMethod m_DeliveryMethod;
        private string m_DetailsPrefix = "";
        private string m_DetailsSuffix = "";
        private string m_From;

        private MailPriority m_Priority = MailPriority.Normal;
        private string m_PickupLocation;
        private string m_SMTPPassword;
        private string m_SMTPServer;
        private int m_SMTPPort = 25;
        private string m_SMTPUser;
        private bool m_EnableSsl;

        private string m_SubjectPrefix = "";
        private string m_To;

        /// <summary>
        /// Ports of zero or less keep the default 25. Null prefixes and suffixes keep their empty
        /// default, so later IsNotEmpty checks and concatenation never see null.
        /// </summary>
        public EmailWriter(string strSmtpServer, int nSmtpPort, 
                    string strSmtpUser, string strSmtpPassword, 
                    string strFrom, string strTo, 
                    string strSubjectPrefix,
                    string strBodyPrefix, string strBodySuffix, 
                    bool bHTMLMail, bool bKeepClean,
                    SmtpDeliveryMethod method = SmtpDeliveryMethod.Network, string strPickupLocation = "", 
                    bool enableSsl = false,
                    MailPriority priority = MailPriority.Normal)
        {
            m_SMTPServer = strSmtpServer;

            if (nSmtpPort > 0)
                m_SMTPPort = nSmtpPort;

            m_SMTPUser = strSmtpUser;
            m_SMTPPassword = strSmtpPassword;
            m_From = strFrom;
            m_To = strTo;

            if (strSubjectPrefix != null)
                m_SubjectPrefix = strSubjectPrefix;
            if (strBodyPrefix != null)
                m_BodyPrefix = strBodyPrefix;
            if (strBodySuffix != null)
                m_BodySuffix = strBodySuffix;

            HTML = bHTMLMail;
            KeepClean = bKeepClean;

            m_DeliveryMethod = method;
            m_PickupLocation = strPickupLocation;
            m_EnableSsl = enableSsl;

            m_Priority = priority;

            // Runs once, after all fields are set. Server, user and password are read already
            // passed through Symmetric.Decrypt for the life of the writer.
            Decrypt();
        }

        /// <summary>
        /// Only non-empty values are passed to Symmetric.Decrypt. Empty or null ones, and the From
        /// and To addresses, are left as given.
        /// </summary>
        private void Decrypt()
        {
            // if anything was encrypted, decrypt it

            if (m_SMTPServer.IsNotEmpty())
                m_SMTPServer = Symmetric.Decrypt(m_SMTPServer);
            if (m_SMTPUser.IsNotEmpty())
                m_SMTPUser = Symmetric.Decrypt(m_SMTPUser);
            if (m_SMTPPassword.IsNotEmpty())
                m_SMTPPassword = Symmetric.Decrypt(m_SMTPPassword);
        }

        public bool HTML { get; private set; } // HTML email

        public bool KeepClean { get; private set; } // remove all formatting only if asked

        #region IWriter Members

        public void Write(WriteRequest req)
        {
            // A request flagged HTML switches this one message to HTML. The writer's own setting
            // is put back on the last line of this method.
            bool savedHTML = HTML;
            if (req.Flags.HTML)
                HTML = true;

            string strSubject = "";
            string strBody = "";

            // With KeepClean the body is the normalized details alone. Body prefix, suffix and
            // details prefixing are skipped, but the subject prefix below still applies.
            if (KeepClean)
            {
                req.NormalizeContent();

                strSubject = req.Subject;
                strBody = req.Details;
            }
            else
            {
                var sbMessage = new StringBuilder();
                if (m_BodyPrefix.IsNotEmpty())
                    sbMessage.AppendLine(m_BodyPrefix);

                sbMessage.AppendLine(CommonPrefixing.PrepareOutputLineForTextOutput(req, m_DetailsPrefix, m_DetailsSuffix));

                if (m_BodySuffix.IsNotEmpty())
                    sbMessage.AppendLine(m_BodySuffix);

                strBody = sbMessage.ToString();
                strSubject = req.Subject;
            }

            if (m_SubjectPrefix.IsNotEmpty())
                strSubject = m_SubjectPrefix + " " + strSubject;


            // A failed send never reaches the caller. Only requests whose level compares <=
            // LoggingLevel.Error are copied into the internal channel; any other level is
            // dropped.
            try
            {
                SendMail(strSubject, strBody, req.Tag);
            }
            catch
            {
                // the e-mail could not be sent - keep error messages in the internal channel
                if (req.Level <= LoggingLevel.Error)
                {
                    // AddSubsystemUsage and RemoveSubsystemUsage must stay paired around the
                    // internal channel access.
                    ExceptionInstrumentation.AddSubsystemUsage();

                    LoggingChannel lcInt = ExceptionInstrumentation.Instance.InternalChannel;

                    LoggingChannel.Buffer buf = lcInt.AllocateBuffer(req.Level, req.Category, req.Subject);
                    // AllocateBuffer can return null, and then the message is not kept anywhere.
                    if (buf != null)
                    {
                        buf.Builder.Append(req.Details);
                        buf.Commit();
                    }

                    ExceptionInstrumentation.RemoveSubsystemUsage();
                }
            }

            HTML = savedHTML;
        }

        /// <summary>
        ///     Prepare the recipients collection - one can have multiple recipients in the standard debugger e-mail section...
        /// </summary>
        /// <param name="additional"></param>
        /// <returns></returns>
        /// <remarks>
        ///     This is a list of e-mail addresses that can serve as targets
        /// </remarks>
        protected IList<MailAddress> PrepareTo(string additional)
        {
            string[] recipients = (m_To + ";" + additional).Split(" ,;".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            var dctAddresses = new Dictionary<string, MailAddress>(StringComparer.InvariantCultureIgnoreCase);

            foreach (string recipient in recipients)
            {
                if (!dctAddresses.ContainsKey(recipient))
                    dctAddresses.Add(recipient, new MailAddress(recipient));
            }

            return new List<MailAddress>(dctAddresses.Values);
        }

        /// <summary>
        ///     Send the e-mail to the SMTP server for delivery
        /// </summary>
        /// <param name="strSubject"></param>
        /// <param name="strBody"></param>
        /// <exception cref="ApplicationException">Unable to deliver e-mail</exception>
        protected void SendMail(string strSubject, string strBody, string strExtraTo)
        {
            try
            {
                using (var message = new MailMessage())
                {
                    message.From = new MailAddress(m_From);

                    IList<MailAddress> recipients = PrepareTo(strExtraTo);

                    // The first recipient goes to To and all others to CC. With no recipients at
                    // all, nothing is added here.
                    if (recipients.Count > 0)
                        message.To.Add(recipients[0]);

                    SmtpClient client;

                    if (recipients.Count > 1)
                    {
                        for (int i = 1; i < recipients.Count; ++i)
                            message.CC.Add(recipients[i]);
                    }

                    message.Priority = m_Priority;
                    message.Subject = strSubject;
                    message.IsBodyHtml = HTML;
                    message.Body = strBody;

                    if (m_DeliveryMethod == SmtpDeliveryMethod.Network)
                    {
                        client = new SmtpClient(m_SMTPServer, m_SMTPPort) 
                        { 
                            DeliveryMethod = m_DeliveryMethod 
                        };

                        // An empty user sends without credentials. The user name "SYSTEM" uses the
                        // process's default network credentials instead of a name and password.
                        if (m_SMTPUser.IsNotEmpty())
                        {
                            client.Credentials = (m_SMTPUser == "SYSTEM") ? 
                                                  CredentialCache.DefaultNetworkCredentials : 
                                                  new NetworkCredential(m_SMTPUser, m_SMTPPassword);
                        }
                    }
                    else if (m_DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        // The pickup folder goes through FileWriter.NormalizeFileName before
                        // SmtpClient writes the message file there.
                        client = new SmtpClient() 
                        { 
                            DeliveryMethod = m_DeliveryMethod, 
                            PickupDirectoryLocation = FileWriter.NormalizeFileName(m_PickupLocation) 
                        };
                    }
                    else
                        throw new InvalidOperationException("Unsupported SMTP delivery method");


                    client.EnableSsl = m_EnableSsl;
                    // Timeout is in milliseconds: 10000 gives 10 seconds for the synchronous Send.
                    client.Timeout = 10000;
                    client.Send(message);
                }
            }
            catch (Exception)
            {
                // Every failure, including bad addresses and an unsupported delivery method,
                // leaves as ApplicationException, which Write catches.
                throw new ApplicationException();
            }
        }

        /// <summary>
        ///     Return immediatelty - Fire And Forget
        /// </summary>
        public void Flush(bool blocking)
        {
            // ignore the flags...
        }

        /// <summary>
        /// Each message is sent synchronously inside Write, so Flush has nothing left to push and
        /// Close has nothing to release.
        /// </summary>
        public void Close()
        {
            Flush(true);
        }

        #endregion
    }
}
