/*
 * Sends log entries by email through the thread-safe base: every argument goes to an EmailWriter,
 * and the entry type follows the HTML flag.
 */
using System;
using System.Net.Mail;

namespace EVRIVIK.Logging.Output
{
    public class ThreadSafeSmtpLog : ThreadSafeLog
    {
        /// <summary>
        /// Same as the full constructor with CleanMail set to false. The other options default to
        /// network delivery, no pickup folder, no SSL and normal priority.
        /// </summary>
        public ThreadSafeSmtpLog(String SmtpServer, Int32 SmtpPort, String SmtpUser, String SmtpPassword, String From, String To, String SubjectPrefix, String BodyPrefix, String BodySuffix, bool HTMLMail, SmtpDeliveryMethod Method = SmtpDeliveryMethod.Network, String PickupLocation = "", Boolean EnableSsl = false, MailPriority Priority = MailPriority.Normal)
            : this(SmtpServer, SmtpPort, SmtpUser, SmtpPassword, From, To, SubjectPrefix, BodyPrefix, BodySuffix, HTMLMail, false, Method, PickupLocation, EnableSsl, Priority)
        {
        }

        public ThreadSafeSmtpLog(String SmtpServer, Int32 SmtpPort, String SmtpUser, String SmtpPassword, String From, String To, String SubjectPrefix, String BodyPrefix, String BodySuffix, bool HTMLMail, bool CleanMail, SmtpDeliveryMethod Method = SmtpDeliveryMethod.Network, String PickupLocation = "", Boolean EnableSsl = false, MailPriority Priority = MailPriority.Normal)
            : base(new EmailWriter(SmtpServer, SmtpPort, SmtpUser, SmtpPassword, From, To, SubjectPrefix, BodyPrefix, BodySuffix, HTMLMail, CleanMail, Method, PickupLocation, EnableSsl, Priority), true)
        {
            m_Type = LogType.ThreadSafeEmailLog;
            // When HTMLMail is true, entries are marked as Html; when it is false, they are marked
            // as Text.
            m_EntryType = HTMLMail ? LogFileType.Html : LogFileType.Text;
        }
    }
}
