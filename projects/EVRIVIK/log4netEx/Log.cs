/*
 * Adapts the program's ILog interface onto log4net. Every Write overload ends in a log4net logger
 * chosen by name, and the LogUtils extensions convert the level and pass the text on. Start
 * configures log4net and must run before writing. The thread identity lives in log4net context
 * properties, either as the whole thread set or as the single property named in Configure.
 */
using System;
using System.Collections.Generic;

using EVRIVIK.Logging.Output;
using EVRIVIK.Common;
using EVRIVIK.Logging;

namespace EVRIVIK.log4netEx
{
    public class Log : ILog
    {
        /// <summary>
        /// When this is empty or unset, ThreadIdentity works on the whole set of thread properties.
        /// </summary>
        private String m_IdentityPropertyName;

        public void Configure(string IdentityPropertyName)
        {
            m_IdentityPropertyName = IdentityPropertyName;
        }

        /// <summary>
        /// Loads log4net.config from the directory of the assembly holding LogUtils.
        /// </summary>
        public void Start()
        {
            LogUtils.Init();
        }
        /// <summary>
        /// Nothing is released here; Flush is empty as well, and IsRunning always reports true.
        /// </summary>
        public void Stop()
        {
        }

        public Object ThreadIdentity
        {
            // both get and set should work with a Dictionary<string, object>
            // which is the collection of ThreadProperties.
            get
            {
                // With no name, the getter returns a new dictionary copied from the thread
                // properties. With a name, it returns that property from the thread context,
                // falling back to the global context, or null.
                if (m_IdentityPropertyName.IsNullOrEmpty())
                {
                    return Context.ThreadProperties();
                }
                else return Context.Property(m_IdentityPropertyName);
            }
            set
            {
                // A dictionary is merged into the thread properties: its keys overwrite existing
                // entries and other entries stay.
                if (value is Dictionary<string, object>)
                {
                    Context.ThreadProperties((Dictionary<string, object>)value);
                }
                else
                {
                    // Any other value is dropped when no property name was configured.
                    if (m_IdentityPropertyName.IsNotEmpty())
                    {
                        Context.Property(m_IdentityPropertyName, value, true);
                    }

                }
            }
        }

        public void Write(string strLine)
        {
            Write(LoggingLevel.Undefined, strLine);
        }
        public void Write(object oLine, string strCategory)
        {
            Write(LoggingLevel.Undefined, oLine, strCategory);
        }
        public void Write(string type, string subject, string body)
        {
            Write(LoggingLevel.Undefined, type, subject, body);
        }

        /// <summary>
        /// The line becomes the subject, with no body, of the logger named by the empty string.
        /// </summary>
        public void Write(LoggingLevel level, string strLine)
        {
            Write(level, "", strLine, "");
        }

        /// <summary>
        /// Example: category " Db " and value 5 log " Db : 5" to the logger "Db"; the message keeps
        /// the untrimmed category.
        /// </summary>
        public void Write(LoggingLevel level, object oLine, string strCategory)
        {
            string msg = string.Format("{0}: {1}", strCategory, oLine);
            log4net.ILog log = log4net.LogManager.GetLogger(strCategory.Trim());
            log.LogEx(level, msg, ""); // applies the current log level to strCategory
        }

        public void Write(LoggingLevel level, string type, string subject, string body)
        {
            Write(level, type, subject, body, "");
        }

        /// <summary>
        /// Every typed overload ends here. addTarget, tag and flags go unused, and Undefined is
        /// written as Info because FromLoggingLevel maps it so.
        /// </summary>
        public void Write(LoggingLevel level, string type, string subject, string body, string addTarget)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(type);
            log.LogEx(level, subject, body); // applies the current log level to type
        }

        public void Write(string type, string subject, string body, string tag)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag);
        }
        public void Write(string type, string subject, string body, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body);
        }
        public void Write(LoggingLevel level, string type, string subject, string body, DetailsFlags flags)
        {
            Write(level, type, subject, body);
        }
        public void Write(string type, string subject, string body, string tag, DetailsFlags flags)
        {
            Write(LoggingLevel.Undefined, type, subject, body, tag);
        }
        public void Write(LoggingLevel level, string type, string subject, string body, string tag, DetailsFlags flags)
        {
            Write(level, type, subject, body, tag);
        }

        public LoggingChannel Channel { get; set; }

        public void Flush(bool blocking)
        { }

        public bool IsRunning
        {
            get
            {
                return true;
            }
        }
    }
}
