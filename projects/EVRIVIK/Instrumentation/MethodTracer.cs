using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

using EVRIVIK.Common;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// An instance of the class monitors entry and exit from a specific method
    /// and records the method start time and the method end time to allow the
    /// duration of the method invocation to be recorded
    /// </summary>
    public class MethodTracer : System.IDisposable
    {
        /// <summary>
        /// Determines whether the duration of the Method's execution
        /// will be traced
        /// </summary>
        public static bool TraceDuration = true;

        /// <summary>
        /// Causes a default Category to be applied to tracing that
        /// does not supply one explicitly
        /// </summary> 
        public static string TraceCategory = typeof(MethodTracer).Name;

        /// <summary>
        /// Causes a default logging Level to be applied to tracing that
        /// does not supply one explicitly
        /// </summary>
        public static LoggingLevel TraceLoggingLevel = LoggingLevel.Undefined;

        /// <summary>
        /// Causes trace writing to tabulate at Method boundaries
        /// if VSIndent is not NONE
        /// </summary>
        public static bool IndentMethod = true;

        /// <summary>
        /// A class you can use to instantiate a MethodTracer.
        /// Use if you have too many constructors for the options.
        /// </summary>
        public class MethodTracerOptions
        {
            /// <summary>
            /// LoggingChannel to log to
            /// </summary>
            public LoggingChannel channel = LoggingChannel.Globals.Trace;

            /// <summary>
            /// The level of the logging.
            /// </summary>
            public LoggingLevel level = TraceLoggingLevel;

            /// <summary>
            /// A category for the logging message.
            /// </summary>
            public string category = TraceCategory;

            /// <summary>
            /// Boolean for whether the tracing is simple.
            /// </summary>
            public bool simple = false;

            /// <summary>
            /// A piece of data for the logging.
            /// </summary>
            public object data = null;

            /// <summary>
            /// Inline data as on a method call.
            /// </summary>
            public string inlineData = "";

            /// <summary>
            /// Whether to indent the tracing written within the method.
            /// </summary>
            public bool indentMethod = IndentMethod;

            /// <summary>
            /// Additional stack frames to be traversed.
            /// </summary>
            /// <remarks>Used when this call was wrapped in additional functions.</remarks>
            public int additionalStackFrames = 0;

            /// <summary>
            /// Whether to trace the duration of this method.
            /// Either the methods that callit or that override it may specify.
            /// If either is true, then durations are logged.
            /// </summary>
            public bool traceDuration = TraceDuration;
        }

        /// <summary>
        /// The name of the traced method.
        /// </summary>
        private string _methodName;

        /// <summary>
        /// The detailed description of the traced method.
        /// </summary>
        private string _methodDetail;

        /// <summary>
        /// The detailed description of the traced method's caller.
        /// </summary>
        private string _callerDetail;

        /// <summary>
        /// Additional data to be traced.
        /// </summary>
        private object _data;

        /// <summary>
        /// Inline data to be appended to the begin message.
        /// </summary>
        private string _inlineData;

        /// <summary>
        /// The time the method was entered.
        /// </summary>
        private DateTime _begin;

        /// <summary>
        /// The time the method was left.
        /// </summary>
        private DateTime _end;

        /// <summary>
        /// Whether the tracing is simple.
        /// </summary>
        private bool _simple = false;

        /// <summary>
        /// These defaults copy the static settings when the instance is built. Later changes to the
        /// statics do not affect tracers that already exist.
        /// </summary>
        internal LoggingChannel m_TraceChannel = LoggingChannel.Globals.Trace;

        internal LoggingLevel m_TraceLevel = TraceLoggingLevel;

        internal LoggingChannel.Indenter m_TraceIndenter = null;

        internal string m_TraceCategory = TraceCategory;

        internal bool m_TraceDuration = TraceDuration;

        /// <summary>
        /// Whether to display SUCCESS or FAILURE at the method end.
        /// </summary>
        private bool _displayMethodEndFlag = false;

        /// <summary>
        /// Whether the method succeeded.
        /// </summary>
        private bool _success = false;

        /// <summary>
        /// Whether the method end has been traced.
        /// </summary>
        private bool _traced = false;

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// static lifetime global logging channel
        /// using reasonable defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer()
        {
            // Every public constructor goes through the five-argument _Init, which adds one frame.
            // That _Init sets additionalStackFrames to 1 so the reported method is still the one
            // that created the tracer. NoInlining on each step keeps the frame count fixed.
            _Init(m_TraceChannel, m_TraceLevel, _simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel
        /// using reasonable defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel)
        {
            _Init(channel, m_TraceLevel, _simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using
        /// the specified logging level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level)
        {
            _Init(channel, level, _simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// static global lifetime logging channel, using
        /// the static global logging level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(bool simple)
        {
            _Init(m_TraceChannel, m_TraceLevel, simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// static global lifetime logging channel, using
        /// the static global logging level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(object data)
        {
            _Init(m_TraceChannel, m_TraceLevel, _simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the static global logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, object data)
        {
            _Init(channel, m_TraceLevel, _simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the static global logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, object data, string inlineData)
        {
            _Init(channel, m_TraceLevel, _simple, data, inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level, object data)
        {
            _Init(channel, level, _simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level, object data, string inlineData)
        {
            _Init(channel, level, _simple, data, inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the static global logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, bool simple)
        {
            _Init(channel, m_TraceLevel, simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level, bool simple)
        {
            _Init(channel, level, simple, _data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// static global logging channel, using the static global logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(bool simple, object data)
        {
            _Init(m_TraceChannel, m_TraceLevel, simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// static global logging channel, using the static global logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(bool simple, object data, string inlineData)
        {
            _Init(m_TraceChannel, m_TraceLevel, simple, data, inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the static glbal logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, bool simple, object data)
        {
            _Init(channel, m_TraceLevel, simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the static glbal logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, bool simple, object data, string inlineData)
        {
            _Init(channel, m_TraceLevel, simple, data, inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level, bool simple, object data)
        {
            _Init(channel, level, simple, data, _inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(LoggingChannel channel, LoggingLevel level, bool simple, object data, string inlineData)
        {
            _Init(channel, level, simple, data, inlineData);
        }

        /// <summary>
        /// Creates an instance of the object and attaches it to the
        /// specified logging channel, using the specified logging level
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MethodTracer(MethodTracerOptions options)
        {
            // The options are used as given. additionalStackFrames stays at its default of 0
            // because this path has one frame fewer than the other constructors.
            _Init(options);
        }

        /// <summary>
        /// Helper method for initializing the state of the object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _Init(LoggingChannel channel, LoggingLevel level, bool simple, object data, string inlineData)
        {
            // Have to inherit indentMethod from the current settings.
            // See also this ctor: public MethodTracer(MethodTracerOptions options)
            MethodTracerOptions options = new MethodTracerOptions
            {
                channel = channel,
                level = level,
                simple = simple,
                data = data,
                inlineData = inlineData,
                additionalStackFrames = 1,
            };

            // indentMethod and traceDuration are not set here, so they come from the static
            // IndentMethod and TraceDuration through the options field initializers.
            _Init(options);
        }

        /// <summary>
        /// Initialization method setting the fields and writing the initial
        /// log message.  Also finds the StackTrace for the method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _Init(MethodTracerOptions options)
        {
            // Initialize the Singleton<Globals>.
            // This ensures the logging channel is available.
            Singleton<LoggingChannel.Globals>.Instance.AddUsage();

            // Save stuff off.
            m_TraceLevel = options.level;
            // The channel, level, category and duration flag are stored before the early returns
            // below. TraceMethodEnd and Dispose read them even when nothing was logged at entry.
            m_TraceChannel = options.channel;
            m_TraceCategory = options.category;
            m_TraceDuration = options.traceDuration;

            // If we won't be logging, just short circuit out.
            if (m_TraceChannel.IsDisposed) return;
            // On either early return the method name, data and begin time stay unset, and no
            // indenter is opened.
            if (!m_TraceChannel.PassLogging(m_TraceLevel)) return;

            // Save stuff off.
            _inlineData = options.inlineData;
            // These fields feed only the begin message, so they are stored only once logging is
            // known to pass.
            _data = options.data;
            _simple = options.simple;

            // Save the current time.
            _begin = DateTime.Now;

            // Get the StackTrace to identify the current method.
            TraverseStackFrame(2 + options.additionalStackFrames, out _methodName, out _methodDetail, out _callerDetail );

            // TraceBegin.
            TraceMethodBegin();

            // Start indenting.
            if (options.indentMethod)
                m_TraceIndenter = m_TraceChannel.Indent();
        }

        /// <summary>
        /// Sets the method ending results for the object when it is MethodEnd'd
        /// or disposed.
        /// </summary>
        /// <param name="success">Whether to print Success or Failure in the tracing output.</param>
        public void SetMethodEnd(bool success)
        {
            // This only records the result. Nothing is written until MethodEnd or Dispose.
            _displayMethodEndFlag = true;
            _success = success;
        }

        /// <summary>
        /// Traces the end of the method without attaching SUCCESS or FAILURE
        /// codes to the string.
        /// </summary>
        public void MethodEnd()
        {
            // This also marks the tracer as traced, so a later Dispose does not write a second END
            // line.
            TraceMethodEnd();
        }

        /// <summary>
        /// Traces the end of the method attaching a SUCCESS or FAILURE
        /// code to the string.
        /// </summary>
        public void MethodEnd(bool success)
        {
            SetMethodEnd(success);
            TraceMethodEnd();
        }

        /// <summary>
        /// Traces the end of the method if necessary.
        /// </summary>
        public void Dispose()
        {
            // An explicit MethodEnd sets _traced, which makes disposal write no further END line.
            if (!_traced)
            {
                // TraceMethodEnd checks the level again. Whether an END line is written depends on
                // the channel state at this moment.
                TraceMethodEnd();
            }

            // Decrement the Singleton usage level from this Channel.
            Singleton<LoggingChannel.Globals>.Instance.RemoveUsage();
        }

        /// <summary>
        /// Spew to the logging buffer the 'begin' logging information.
        /// </summary>
        private void TraceMethodBegin()
        {
            // This is the method begin trace message.
            StringBuilder sb = new StringBuilder();
            if (!_simple)
            {
                // The inline data follows the method name directly with no separator. Callers
                // supply any leading space they want.
                sb.Append("BEGIN ==> ").Append(_methodName);

                // Conditionally display inline data.
                if (_inlineData != null)
                {
                    // Display just a lil bit of information.
                    string this_string = _inlineData.ToString();
                    // Newlines are flattened so the BEGIN entry stays on one line.
                    this_string = this_string.Replace(Environment.NewLine, " ");
                    sb.Append(this_string);
                }

                sb.Append(Environment.NewLine);

                // Trace the message.
                LoggingChannel.Buffer buffer = this.m_TraceChannel.AllocateBuffer(this.m_TraceLevel, this.m_TraceCategory, sb.ToString());
                // A null buffer means the channel gave nothing to append to, and the detail lines
                // are skipped.
                if (buffer != null)
                {
                    // Format a more detailed message to part of this.
                    StringBuilder detail = buffer.Builder;

                    // Add this information.
                    detail.Append(">>> Method:         ").Append(_methodDetail).Append(Environment.NewLine);
                    detail.Append(">>> Caller:         ").Append(_callerDetail).Append(Environment.NewLine);

                    // Add the data information as available.
                    if (_data != null)
                    {
                        // The runtime type name is written before the value. This tells a
                        // null-looking ToString apart from the type that produced it.
                        detail.Append(">>> Info (").Append(_data.GetType().FullName).Append("): ").Append(_data.ToString()).Append(Environment.NewLine);
                    }

                    // Commit the message once again.
                    buffer.Commit();
                }
            }
            else
            {
                // Simple mode writes the full method description in place of the short name and
                // omits the caller and data lines.
                sb.Append("BEGIN ==> ").Append(_methodDetail);

                // Conditionally display inline data.
                if (_inlineData != null)
                {
                    // Display just a lil bit of information.
                    string this_string = _inlineData.ToString();
                    this_string = this_string.Replace(Environment.NewLine, " ");
                    sb.Append(this_string);
                }

                sb.Append(Environment.NewLine);

                // Trace the message.
                this.m_TraceChannel.Write(this.m_TraceLevel, TraceCategory, sb.ToString());
            }
        }

        /// <summary>
        /// Spew to the logging buffer the 'end' logging information.
        /// </summary>
        private void TraceMethodEnd()
        {
            // If the logging has been disposed of.  Short circuit out.
            if (m_TraceChannel.IsDisposed) return;

            // Only if the pass the logging-level test do we actually bother to obtain
            // the end-time.
            if (m_TraceChannel.PassLogging(m_TraceLevel))
            {
                // Finish tying any indentation.
                if (m_TraceIndenter != null)
                {
                    // The indenter is closed before the END line is written, so END appears at the
                    // same depth as its BEGIN.
                    m_TraceIndenter.Dispose();
                    m_TraceIndenter = null;
                }

                // Get the end time that we were in scope for.
                // Note: The begin time was established in _Init.
                _end = DateTime.Now;

                // This is the method end trace message.
                StringBuilder sb = new StringBuilder();
                // _methodName is empty when the early return in _Init skipped the stack walk. In
                // that case the line shows only the prefix.
                sb.Append("END ==> ").Append(_methodName);

                // Conditionally add a success or failure message to the end.
                if (_displayMethodEndFlag)
                {
                    // The suffix appears only after SetMethodEnd or MethodEnd(bool) has run.
                    sb.Append(" - ").Append(_success ? "SUCCESS" : "FAILURE");
                }

                // Conditionally trace the duration of the method.
                if (m_TraceDuration)
                {
                    // Calculate how long the method has been executing.
                    // Note: The ending time was established in TraceMethodEnd.
                    TimeSpan diff = new TimeSpan(_end.Ticks - _begin.Ticks);
                    // One tick is 100 ns. For example, 15,000,000 ticks between begin and end
                    // gives " - 1500 msec". If the begin time was never set because _Init returned
                    // early, the difference is measured from DateTime.MinValue.
                    sb.Append(" - ").Append(diff.TotalMilliseconds).Append(" msec");
                }

                // Trace the message out.
                m_TraceChannel.Write(m_TraceLevel, m_TraceCategory, sb.ToString());
            }

            // Note that we have traced this MethodTracer now.
            _traced = true;
        }

        /// <summary>
        /// Traverse the stack and fill in three strings: callerMethod (with the name of the method),
        /// us (with the method and object called) and ourCaller (the same information for the method and object performing the call)
        /// </summary>
        /// <param name="depthToMethod">The stack level of the method to report.  Note 1 means report the method that called you, 2 report that methods caller, etc...</param>
        /// <param name="callerMethod">Where to put the name of the reported method</param>
        /// <param name="us">Where to put the information on the call's caller</param>
        /// <param name="ourCaller">Where to put the caller's caller information</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TraverseStackFrame(int depthToMethod, out string callerMethod, out string us, out string ourCaller )
        {
            // All three outputs start empty, so a frame that is out of range or has no method
            // leaves an empty string rather than null.
            callerMethod = "";
            us = "";
            ourCaller = "";

            // Increment the depth to the method by 1 so that it refers to the method's caller
            // properly as requested by the method header.
            depthToMethod++;

            // Get the StackTrace.
            StackTrace st = new StackTrace();

            // If the depth is in range.
            if (depthToMethod < st.FrameCount)
            {
                // Grab the StackFrame at the specified depth.
                StackFrame sf = st.GetFrame(depthToMethod);

                // Get the MethodBase from the StackFrame.
                MethodBase mb = sf.GetMethod();

                // If the MethodBase exists.  Get its information.
                if (mb != null)
                {
                    // Grab the method's name.
                    callerMethod += mb.Name;

                    // Grab the method's declaring type and information together with
                    // the method's name and class.
                    us += mb.Trace();
                }
            }

            // Add one to the depth.
            depthToMethod++;

            // If the depth is in range.
            if (depthToMethod < st.FrameCount)
            {
                // Grab the StackFrame at the specified depth.
                StackFrame sf = st.GetFrame(depthToMethod);

                // Get the MethodBase from the StackFrame.
                MethodBase mb = sf.GetMethod();

                // If the MethodBase exists.  Get its information.
                if (mb != null)
                {
                    // Grab the method's declaring type and information together with
                    // the method's name and class.
                    ourCaller += mb.Trace();
                }
            }
        }

        //
        // Trace
        //
        // - A static method to spew into the channel the current method being executed.
        //
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace()
        {
            // NoInlining on each overload keeps exactly one frame between the caller and _Trace.
            // The depth arithmetic in _Trace depends on that.
            MethodTracer._Trace(LoggingChannel.Globals.Trace, TraceLoggingLevel, null, 0);
        }

        /// <summary>
        /// Each overload below passes straight to _Trace, so each keeps the same single-frame
        /// layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel)
        {
            // The channel is used as given. Only the level falls back to the static default.
            MethodTracer._Trace(channel, TraceLoggingLevel, null, 0);
        }

        /// <summary>
        /// A depth of 0 reports the method that called Trace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, LoggingLevel level)
        {
            // Without data, the entry carries only the class and method name.
            MethodTracer._Trace(channel, level, null, 0);
        }

        /// <summary>
        /// Report the current method and provides additional data.
        /// </summary>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(string data)
        {
            // The data goes out with the class and method in one Write call.
            MethodTracer._Trace(LoggingChannel.Globals.Trace, TraceLoggingLevel, data, 0);
        }

        /// <summary>
        /// Report the current method and provides additional data.
        /// </summary>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, string data)
        {
            // The level comes from the static TraceLoggingLevel at the moment of the call.
            MethodTracer._Trace(channel, TraceLoggingLevel, data, 0);
        }

        /// <summary>
        /// Report the current method and provides additional data.
        /// </summary>
        /// <param name="data"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, LoggingLevel level, string data)
        {
            // Here both the channel and the level are explicit.
            MethodTracer._Trace(channel, level, data, 0);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(int additionalStackFrames)
        {
            // The frames are _Trace (0), this overload (1) and its caller (2), so
            // additionalStackFrames = 1 reports that caller's caller.
            MethodTracer._Trace(LoggingChannel.Globals.Trace, TraceLoggingLevel, null, additionalStackFrames);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, int additionalStackFrames)
        {
            // The extra depth is added to the base of 2 inside _Trace.
            MethodTracer._Trace(channel, TraceLoggingLevel, null, additionalStackFrames);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, LoggingLevel level, int additionalStackFrames)
        {
            // If the depth passes the stack's bottom, GetFrame yields no frame and the method
            // lookup below fails.
            MethodTracer._Trace(channel, level, null, additionalStackFrames);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(string data, int additionalStackFrames)
        {
            // The data and the depth are both forwarded unchanged.
            MethodTracer._Trace(LoggingChannel.Globals.Trace, TraceLoggingLevel, data, additionalStackFrames);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, string data, int additionalStackFrames)
        {
            // The level comes from the static default.
            MethodTracer._Trace(channel, TraceLoggingLevel, data, additionalStackFrames);
        }

        /// <summary>
        /// Report the method up the given number of stack frames.  I.e. if you use
        /// additionalStackFrames of 1, you get the CALLER of the method.
        /// </summary>
        /// <param name="additionalStackFrames">How many additional frames to look down.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(LoggingChannel channel, LoggingLevel level, string data, int additionalStackFrames)
        {
            // All the parameters go through as given.
            MethodTracer._Trace(channel, level, data, additionalStackFrames);
        }

        /// <summary>
        /// The root method that all of the other static trace calls wind up in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void _Trace(LoggingChannel channel, LoggingLevel level, string data, int additionalStackFrames)
        {
            // Initialize the Singleton<Globals>.
            // This ensures the logging channel is available.
            Singleton<LoggingChannel.Globals>.Instance.AddUsage();

            // Get the current stack trace to get
            StackTrace st = new StackTrace(true);

            // Duplucate code in another method causes links to break.
            // 1 + 1 to compensate for the additional frames required to get here from _Trace
            StackFrame sf = st.GetFrame(2 + additionalStackFrames);

            // Get the MethodBase so we can identify what class and method its in.
            MethodBase mb = sf.GetMethod();

            // Get the class.
            string clazz = ( mb.DeclaringType != null ? mb.DeclaringType.FullName : "" );

            // Get the method.
            string m = mb.Name;

            // Log it.
            channel.Write(level, clazz, m, data);

            // Decrement the Singleton usage level from this Channel.
            Singleton<LoggingChannel.Globals>.Instance.RemoveUsage();
        }
    }

    /// <summary>
    /// Extenders of the Tracing classes.
    /// </summary>
    public static class MethodTraceExtenders
    {
        /// <summary>
        /// Extender that builds a method trace argument for you.
        /// </summary>
        /// <param name="mb"></param>
        /// <returns></returns>
        public static string Trace(this MethodBase mb)
        {
            // Produces "method in type". For example, "Void Run() in Ns.Worker" for a method
            // declared on Ns.Worker.
            return (mb.DeclaringType != null ? String.Format("{1} in {0}", mb.DeclaringType.ToString(), mb.ToString()) : mb.ToString());
        }

        /// <summary>
        /// Extender that creates a method signature.
        /// </summary>
        /// <param name="mb"></param>
        /// <returns></returns>
        public static string Signature(this MethodBase mb)
        {
            // Produces a short "Type.Method" form, such as "Worker.Run", or just the method name
            // when there is no declaring type.
            return (mb.DeclaringType != null ? mb.DeclaringType.Name + "." : "") + mb.Name;
        }
    }
}
