using System;
using System.Text;

using System.Diagnostics;



using EVRIVIK.Instrumentation;
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Logging.Output;

namespace EVRIVIK.Logging
{
    /// <summary>
    /// Helper class which gathers advanced trace by channel feature.
    /// </summary>
    public class TraceRedirectListener : TextWriterTraceListener
    {

        /// <summary>
        /// Channel is resolved lazily on first use; m_TLSSlot names the per-thread buffer slot once
        /// the channel is usable. m_Level stays Undefined unless the init data carries a level.
        /// </summary>
        private LoggingChannel m_Channel;
        private string m_ChannelName;
        private string m_Category;
        private string m_TLSSlot;

        private LoggingLevel m_Level = LoggingLevel.Undefined;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceRedirectListener"/> class.
        /// </summary>
        /// <param name="initializationData">The initialization data.</param>
        public TraceRedirectListener(string initializationData)
        {
            // Paired with RemoveSubsystemUsage in Close.
            LoggingChannel.Globals.AddSubsystemUsage();

            // Parse the initialization string
            string[] strInitData = initializationData.Split("|");

            // Init data is "channel|category|level", e.g. "Main|Trace|Warning" gives channel
            // "Main", category "Trace", level Warning; "Main" alone gives category Name and level
            // Undefined.
            string strLevel = "";

            if (strInitData.Length > 0)
                m_ChannelName = strInitData[0];

            if (strInitData.Length > 1)
                m_Category = strInitData[1];

            if (strInitData.Length > 2)
                strLevel = strInitData[2];

            // Adjust minor params
            if (m_Category.IsNullOrEmpty())
                m_Category = Name;


            if (strLevel.IsNotEmpty())
                m_Level = strLevel.ToEnum<LoggingLevel>();
        }


        /// <summary>
        /// Initializes the channel.
        /// </summary>
        /// <returns></returns>
        private bool InitChannel()
        {
            // Without a channel name every write is dropped.
            if (m_ChannelName.IsNullOrEmpty()) return false;

            // Runs on each call until m_Channel is set; once set it is kept, so a channel that
            // later stops makes writes return false instead of being looked up again.
            if (m_Channel == null)
            {
                LoggingChannel chan = LoggingChannel.Globals.Instance.GetNamedChannel(m_ChannelName, true, true);

                if (chan != null)
                {
                    // A found but stopped channel is not kept, so the lookup is retried on the
                    // next write.
                    if (chan.IsRunning)
                        m_Channel = chan;
                }
                else
                {
                    // On failure to get named channel, try trace/default.
                    // This should log any inner problems with named channel

                    m_Channel = LoggingChannel.GetTrace();
                }

                if (m_Channel != null && m_Channel.ThreadSafe && m_Channel.IsRunning)
                {
                    // One slot per listener, so several listeners on the same thread keep separate
                    // partial lines.
                    if (m_TLSSlot.IsNullOrEmpty())
                    {
                        m_TLSSlot = "TraceRedirectListener_" + this.Name + "_BUFFER";
                        ThreadInstrumentation.Instance.AllocateNamedDataSlot(m_TLSSlot);
                    }
                }
            }

            // Buffering and output only happen for a running, thread-safe channel; otherwise the
            // caller discards the text.
            return (m_Channel != null && m_Channel.ThreadSafe && m_Channel.IsRunning);
        }

        /// <summary>
        /// Obtains the buffer.
        /// </summary>
        /// <returns></returns>
        private StringBuilder _ObtainBuffer()
        {
            // Each thread gets its own builder, so partial lines from different threads never
            // interleave.
            StringBuilder buffer = ThreadInstrumentation.Instance.GetSlotData(m_TLSSlot) as StringBuilder;
            if (buffer == null)
            {
                buffer = new StringBuilder();
                ThreadInstrumentation.Instance.SetSlotData(m_TLSSlot, buffer);
            }

            return buffer;
        }

        /// <summary>
        /// Resets the buffer.
        /// </summary>
        private void _ResetBuffer()
        {
            // Clearing the slot makes the next write on this thread start a new builder.
            ThreadInstrumentation.Instance.ClearSlotData(m_TLSSlot);
        }


        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="o">Object.</param>
        public override void Write(object o)
        {
            // Write only buffers; nothing reaches the channel until WriteLine or Flush on the same
            // thread.
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel 
                builder.Append(o);
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="o">Object.</param>
        public override void WriteLine(object o)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel 
                builder.Append(o);
                // Buffered text from earlier Write calls and this object go out as one entry.
                m_Channel.Write(m_Level, builder.ToString(), m_Category);

                _ResetBuffer();
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="o">Object.</param>
        /// <param name="category">Category.</param>
        public override void Write(object o, string category)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel 
                builder.Append(category);
                // Example: Write("a", "X") then WriteLine("b") sends "X: ab" under m_Category.
                builder.Append(": ");
                builder.Append(o);
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="o">Object.</param>
        /// <param name="category">Category.</param>
        public override void WriteLine(object o, string category)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel 
                builder.Append(o);

                // Here the category is passed to the channel, not prefixed into the text as Write
                // does.
                m_Channel.Write(m_Level, builder.ToString(), category);
                _ResetBuffer();
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="message">Message.</param>
        public override void Write(string message)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel
                builder.Append(message);
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="message">Message.</param>
        public override void WriteLine(string message)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel
                builder.Append(message);
                m_Channel.Write(m_Level, builder.ToString(), m_Category);

                _ResetBuffer();
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="category">Category.</param>
        public override void Write(string message, string category)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel
                builder.Append(category);
                builder.Append(": ");
                builder.Append(message);
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="category">Category.</param>
        public override void WriteLine(string message, string category)
        {
            if (InitChannel())
            {
                StringBuilder builder = _ObtainBuffer();

                // Write to channel
                builder.Append(message);
                m_Channel.Write(m_Level, builder.ToString(), category);

                _ResetBuffer();
            }
        }

        /// <summary>
        /// Sorts system trace trap routines
        /// </summary>
        /// <param name="message">Message.</param>
        public override void Fail(string message)
        {
            // Goes straight to the channel at Error level, bypassing the buffer; a pending partial
            // line stays buffered.
            if (InitChannel())
                m_Channel.Write(LoggingLevel.Error, message, m_Category);
        }

        /// <summary>
        /// 	<b>Fail</b> sends the output to the <see cref="P:System.Diagnostics.TraceListener.Listeners"></see> collection for tracing applications, automatically appending a "Fail:" tag to both the message and detailed message output. <see cref="M:System.Diagnostics.TraceListener.Fail(System.String,System.String)"></see> also prints out the call stack.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="detailMessage"></param>
        public override void Fail(string message, string detailMessage)
        {
            if (InitChannel())
            {
                m_Channel.Write(LoggingLevel.Error,
                    message, m_Category,
                    delegate(LoggingChannel.Buffer buffer)
                    {
                        // The detail message is added to the same entry rather than written
                        // separately.
                        buffer.Builder.AppendLine(detailMessage);
                    }
                );
            }
        }

        /// <summary>
        /// Flush system trace routines
        /// </summary>
        public override void Flush()
        {
            if (InitChannel())
            {
                // Only the calling thread's pending text is written; other threads keep theirs
                // until their own WriteLine or Flush.
                StringBuilder builder = _ObtainBuffer();

                // Flush buffer
                if (builder.Length > 0) // Write to channel
                {
                    m_Channel.Write(m_Level, builder.ToString(), m_Category);
                }
                _ResetBuffer();

                m_Channel.Flush(false);
            }
        }

        /// <summary>
        /// The base implementations format events and emit them through Write and WriteLine, so
        /// they pass through the buffering above.
        /// </summary>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            base.TraceData(eventCache, source, eventType, id, data);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            base.TraceEvent(eventCache, source, eventType, id);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            base.TraceEvent(eventCache, source, eventType, id, format, args);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            base.TraceEvent(eventCache, source, eventType, id, message);
        }

        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            base.TraceTransfer(eventCache, source, id, message, relatedActivityId);
        }

        /// <summary>
        /// Closes the listener.
        /// </summary>
        public override void Close()
        {
            // Does not write pending buffered text; call Flush first to keep it.
            LoggingChannel.Globals.RemoveSubsystemUsage();
        }
    }

}
