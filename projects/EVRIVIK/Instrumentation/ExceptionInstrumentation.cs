using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;

using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Logging;
using EVRIVIK.Logging.Output;
using EVRIVIK.Reflection;

namespace EVRIVIK.Instrumentation
{
	public class ExceptionInstrumentation : Singleton<ExceptionInstrumentation>
	{
		private readonly UnhandledExceptionEventHandler m_UEH;
		private readonly Hashtable m_mapChannels = new Hashtable();

		static ExceptionInstrumentation()
		{
			s_AdditionalDetailsHandlers = new Dictionary<Type, SpecificExceptionAdditionalDetailsHandler>();
			RegisterImplementedAdditionalDetailsHandlers();
		}

		private ExceptionInstrumentation()
		{
			Singleton<LoggingChannel.Globals>.Instance.AddUsage();

			// The following must be executed before InternalChannel is initialized
			// so that trace method does not go into evaluation messages!
			Register(typeof(Exception), LoggingChannel.Globals.Trace);
			InternalChannel = new LoggingChannel(false);
			InternalChannel.InitPrimaryTarget("", "EVRIVIK.Common.Instrumentation", "");
			InternalChannel.EnableTrace();
			InternalChannel.Start();
			Register(typeof(LoggingException), InternalChannel);
			Register(typeof(ConfigurationException), InternalChannel);
			Register(typeof(AssertException), InternalChannel);

			m_UEH = new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			AppDomain.CurrentDomain.UnhandledException += m_UEH;
		}

		protected override void ExecuteDispose()
		{
			AppDomain.CurrentDomain.UnhandledException -= m_UEH;
			lock(m_mapChannels)
			{
				if(InternalChannel != null)
				{
					m_mapChannels.Clear();
					InternalChannel.Dispose();
					InternalChannel = null;
				}
			}
			Singleton<LoggingChannel.Globals>.Instance.RemoveUsage();
		}

		internal LoggingChannel InternalChannel { get; private set; }

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Terminating crashes and thread aborts are ignored. For the rest, an assert is raised
			// and every known channel is flushed so pending entries are not lost.
			if(e.IsTerminating || e.ExceptionObject is System.Threading.ThreadAbortException) return;
			try
			{
                // Assert(false) may throw by design, so it is swallowed to make sure the flush
                // below still runs.
                Logic.Assert(false, "Unhandled Exception", e.ExceptionObject as Exception);
			}
			catch(Exception){}

			List<LoggingChannel> lst = GetAllKnownChannels();
			foreach(LoggingChannel ch in lst)
			{
				ch.Flush(true);
			}
		}

		public void Register(Type tpException, LoggingChannel channel)
		{
			Register(tpException, channel, LoggingLevel.Undefined);
		}

		/// <summary>
		/// Each type name maps either to a single ExceptionChannel or to a Stack of them.
		/// Registering a second channel turns the entry into a Stack, and the most recent
		/// registration wins. Keys are FullName, so identically named types from different
		/// assemblies share one entry.
		/// </summary>
		public void Register(Type tpException, LoggingChannel channel, LoggingLevel level)
		{
			ExceptionChannel ech = new ExceptionChannel { Channel = channel, Level = level };
			lock(m_mapChannels)
			{
				if(m_mapChannels.Contains(tpException.FullName) == true)
				{
					object ch = m_mapChannels[tpException.FullName];
					if(ch is Stack)
					{
						((Stack)ch).Push(ech);
					}
					else
					{
						Stack stc = new Stack();
						// The existing entry is pushed first so it becomes the bottom and is
						// restored once the newer registrations are removed.
						stc.Push(ch);
						stc.Push(ech);
						m_mapChannels[tpException.FullName] = stc;
					}
				}
				else
				{
					m_mapChannels.Add(tpException.FullName, ech);
				}
			}
		}

		/// <summary>
		/// Removes the most recent registration. When one entry remains in the Stack it is
		/// unwrapped back to a plain value, keeping the single-or-Stack shape. Unknown types are
		/// ignored.
		/// </summary>
		public void Unregister(Type tpException)
		{
			lock(m_mapChannels)
			{
				if(!m_mapChannels.Contains(tpException.FullName))
				{
					return;
				}

				object och = m_mapChannels[tpException.FullName];
				if(och is Stack)
				{
					Stack stk = (Stack)och;
					ExceptionChannel ech = (ExceptionChannel)stk.Pop();
					if(stk.Count == 1)
					{
						object ch = stk.Pop();
						m_mapChannels[tpException.FullName] = ch;
					}
					return;
				}

				m_mapChannels.Remove(tpException.FullName);
			}
		}

		public static void RegisterException(Type tpException, LoggingChannel channel, LoggingLevel level)
		{
			Instance.Register(tpException, channel, level);
		}
		public static void RegisterException(Type tpException, LoggingChannel channel)
		{
			Instance.Register(tpException, channel);
		}
		public static void RegisterException(Type tpException, string strChannel)
		{
			LoggingChannel ch = Singleton<LoggingChannel.Globals>.Instance.GetNamedChannel(strChannel, true, true);
			if(ch == null)
			{
				return;
			}
			RegisterException(tpException, ch);
		}
		public static void UnregisterException(Type tpException)
		{
			Instance.Unregister(tpException);
		}

		internal ExceptionChannel GetChannel(Exception ex)
		{
			return GetChannel(ex.GetType());
		}

		internal ExceptionChannel GetChannel(Type tpException)
		{
			return GetChannel(tpException, true);
		}
		/// <summary>
		/// Walks up BaseType until a registration is found. Plain Exception always yields at least
		/// the global trace channel, even after its registration has been removed. With bRecursive
		/// false only the exact type is checked and null is returned on a miss.
		/// </summary>
		internal ExceptionChannel GetChannel(Type tpException, bool bRecursive)
		{
			lock(m_mapChannels)
			{
				do
				{
					object ch = m_mapChannels[tpException.FullName];
					if(ch == null)
					{
						if(tpException.FullName == typeof(Exception).FullName)
							return new ExceptionChannel { Channel = LoggingChannel.Globals.Trace, Level = LoggingLevel.Undefined };
						if(!bRecursive)
							return null;
						tpException = tpException.BaseType;
						continue;
					}
					if(ch is Stack)
					{
						ch = ((Stack)ch).Peek();
					}
					return (ExceptionChannel)ch;
				}
				while(tpException != null);
			}
			return null;
		}

		public static bool ExceptionContains(Exception ex, Type tpToVerify)
		{
			for(Exception tmp = ex; tmp != null; tmp = tmp.InnerException)
			{
				if(tpToVerify.IsInstanceOfType(tmp)) return true;
			}
			return false;
		}

		/// <summary>
		/// Collects every registered channel, including those buried in Stacks, with duplicates
		/// removed by hash code so each channel is flushed once.
		/// </summary>
		private List<LoggingChannel> GetAllKnownChannels()
		{
			List<int> container = new List<int>();
			List<LoggingChannel> lst = new List<LoggingChannel>();
			lock(m_mapChannels)
			{
				foreach(object o in m_mapChannels.Values)
				{
					GetAllNestedChannels(o, ref container, ref lst);
				} // foreach
			} // lock
			return lst;
		}

		/// <summary>
		/// The registration level wins when it is set. Otherwise an InstrumentedException supplies
		/// its own level, and anything else uses the default.
		/// </summary>
		private static LoggingLevel GetLoggingLevel(Exception ex, LoggingLevel levelPreferred, LoggingLevel levelDefault)
		{
			if(levelPreferred != LoggingLevel.Undefined) return levelPreferred;
			if(ex is InstrumentedException) return  ((InstrumentedException)ex).LoggingLevel;
			return levelDefault;
		}

		public static void Trace(Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			ExceptionChannel ch = Instance.GetChannel(ex);
			if(ch == null) return;
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(ch.Channel, GetLoggingLevel(ex, ch.Level, LoggingLevel.Exception), ex, null, true, scope);
		}
		public static void Trace(LoggingChannel channel, Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(channel, GetLoggingLevel(ex, LoggingLevel.Undefined, LoggingLevel.Exception), ex, null, true, scope);
		}
		public static void Trace(LoggingLevel level, Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			ExceptionChannel ch = Instance.GetChannel(ex);
			if(ch == null) return;
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(ch.Channel, level, ex, null, true, scope);
		}
		public static void Trace(LoggingChannel channel, LoggingLevel level, Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(channel, level, ex, null, true, scope);
		}
		public static void Trace(Exception ex, string strHeader, TraceDetails scope = TraceDetails.Full)
		{
			ExceptionChannel ch = Instance.GetChannel(ex);
			if(ch == null) return;
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(ch.Channel, GetLoggingLevel(ex, ch.Level, LoggingLevel.Exception), ex, strHeader, true, scope);
		}
		public static void Trace(LoggingChannel channel, Exception ex, string strHeader, TraceDetails scope = TraceDetails.Full)
		{
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(channel, GetLoggingLevel(ex, LoggingLevel.Undefined, LoggingLevel.Exception), ex, strHeader, true, scope);
		}
		public static void Trace(LoggingLevel level, Exception ex, string strHeader, TraceDetails scope = TraceDetails.Full)
		{
			ExceptionChannel ch = Instance.GetChannel(ex);
			if(ch == null) return;
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(ch.Channel, level, ex, strHeader, true, scope);
		}
		public static void Trace(LoggingChannel channel, LoggingLevel level, Exception ex, string strHeader, TraceDetails scope = TraceDetails.Full)
		{
			// Notice that we're not throwing or even logging on errors at this place, because if exception evaluation is not available we're most probably deeper in trouble that we can cope with. So it might turn out to be just a waste of energy trying...
			_Trace(channel, level, ex, strHeader, true, scope);
		}

		/// <summary>
		/// Renders the trace through a private in-memory channel, so registered channels see
		/// nothing. A null exception returns "".
		/// </summary>
		public static string Dump(Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			if(ex == null) return "";
			using(StringBufferWriter writer = new StringBufferWriter())
			{
				using(LoggingChannel ch = new LoggingChannel(false))
				{
					ch.InitPrimaryType(writer);
					ch.Start();
					_Trace(ch, GetLoggingLevel(ex, LoggingLevel.Undefined, LoggingLevel.Exception), ex, "", false, scope);
					writer.Flush(true);
					return writer.Buffer;
				}
			}
		}

		/// <summary>
		/// Leading tabs become two &amp;nbsp; each and leading spaces one &amp;nbsp; each, so the
		/// indentation survives in HTML. For example, "\t  x" becomes six &amp;nbsp; followed by
		/// "x&lt;BR&gt;". The text itself is HTML-encoded.
		/// </summary>
		public static string DumpToHTML(Exception ex, TraceDetails scope = TraceDetails.Full)
		{
			string str = Dump(ex, scope);
			StringBuilder sb = new StringBuilder();
			StringReader rd = new StringReader(str);
			string line = "";

			while((line = rd.ReadLine()) != null)
			{
				line = HttpUtility.HtmlEncode(line);
				line = line.Replace("\t", "&nbsp;&nbsp;");
				int l = line.Length;
				line = line.TrimStart(" ".ToCharArray());
				int nCountSpaces = l - line.Length;
				for(int i = 0; i<nCountSpaces; i++)
					line = "&nbsp;" + line;
				line += "<BR>";
				sb.AppendLine(line);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the messages from the outermost exception inward, or null when ex is null.
		/// </summary>
		public static System.Collections.ArrayList DumpToArray(Exception ex)
		{
			if(ex == null) return null;
			System.Collections.ArrayList lst = new System.Collections.ArrayList();
			for(Exception tmp = ex; tmp != null; tmp = tmp.InnerException)
			{
				lst.Add(tmp.Message);
			}
			return lst;
		}
		public static List<string> DumpToList(Exception ex)
		{
			if(ex == null) return null;
			List<string> lst = new List<string>();
			for(Exception tmp = ex; tmp != null; tmp = tmp.InnerException)
			{
				lst.Add(tmp.Message);
			}
			return lst;
		}

		internal static int GetStackFrameOutsideClass(StackTrace st, out StackFrame sf)
		{
			return StackTraceAssistant.GetStackFrameOutsideOfClass(st, typeof(ExceptionInstrumentation), out sf);
		}
		internal static int GetStackFrameOutsideNamespace(StackTrace st, out StackFrame sf)
		{
			return StackTraceAssistant.GetStackFrameOutsideOfNamespace(st, typeof(ExceptionInstrumentation), out sf);
		}
		internal static int GetStackFrameOutsideAssembly(StackTrace st, out StackFrame sf)
		{
			return StackTraceAssistant.GetStackFrameOutsideOfAssembly(st, typeof(ExceptionInstrumentation), out sf);
		}

		internal static string MethodInfoDisplay(MethodBase mb)
		{
			return mb.Trace();
		}

		#region Implement Handlers

		[AttributeUsage(AttributeTargets.Class)]
		public class ExceptionOwnerAttribute : Attribute { }
		[AttributeUsage(AttributeTargets.Method)]
		public class AdditionalDetailsHandlerAttribute : TypeAttribute
		{
			public AdditionalDetailsHandlerAttribute() { }
			public AdditionalDetailsHandlerAttribute(Type tpException) : base(tpException) { }
		}

		internal class GenericDelegateHandler
		{
			private MethodInfo m_miHandler;
			private Type m_tpException;
			/// <summary>
			/// Checks that the handler is static, returns string and takes exactly one
			/// Exception-compatible parameter. It throws InstrumentedException otherwise, which at
			/// type initialisation makes the whole class unusable.
			/// </summary>
			public GenericDelegateHandler(MethodInfo miHandler, Type tpException)
			{
				if(!miHandler.IsStatic)
				{
					InstrumentedException ex = new InstrumentedException("Additional details handler has to be a static method");
					ex.AddAdditionalDetailsEntry("Handler method class", miHandler.DeclaringType.FullName);
					ex.AddAdditionalDetailsEntry("Handler method", miHandler.Name);
					throw ex;
				}
				// verify return type
				Type tpRes = miHandler.ReturnType;
				if(tpRes == null || !tpRes.Equals(typeof(string)))
				{
					InstrumentedException ex = new InstrumentedException("Additional details handler has to return a string");
					ex.AddAdditionalDetailsEntry("Handler method class", miHandler.DeclaringType.FullName);
					ex.AddAdditionalDetailsEntry("Handler method", miHandler.Name);
					throw ex;
				}
				// verify parameters type
				bool bDone = true;
				ParameterInfo[] prms = miHandler.GetParameters();
				if(prms == null || prms.Length != 1) bDone = false;
				else if(!typeof(Exception).IsAssignableFrom(prms[0].ParameterType)) bDone = false;

				if(!bDone)
				{
					InstrumentedException ex = new InstrumentedException("Additional details handler has to have a single parameter of Exception type");
					ex.AddAdditionalDetailsEntry("Handler method class", miHandler.DeclaringType.FullName);
					ex.AddAdditionalDetailsEntry("Handler method", miHandler.Name);
					throw ex;
				}

				m_miHandler = miHandler;
				m_tpException = tpException;
			}

			public string Execute(Exception ex)
			{
				// Guards against a handler being invoked for an exception outside the type it was
				// registered for.
				if(!m_tpException.IsAssignableFrom(ex.GetType()))
				{
					InstrumentedException iex = new InstrumentedException("Additional details handler is called for wrong exception type");
					iex.AddAdditionalDetailsEntry("Handler for", m_tpException.FullName);
					iex.AddAdditionalDetailsEntry("Called for", ex.GetType().FullName);
					throw iex;
				}
				return m_miHandler.Invoke(null, new object[] { ex }).ToString();
			}
		}
		public delegate string SpecificExceptionAdditionalDetailsHandler(Exception ex);
		private static Dictionary<Type, SpecificExceptionAdditionalDetailsHandler> s_AdditionalDetailsHandlers;

		public static readonly ILoggingExceptionWriter DefaultExceptionWriter = new LoggingExceptionWriter();

		/// <summary>
		/// Handlers are found by scanning for methods marked AdditionalDetailsHandler inside
		/// classes marked ExceptionOwner. A later registration for the same type overwrites an
		/// earlier one.
		/// </summary>
		private static void RegisterImplementedAdditionalDetailsHandlers()
		{
			// First we take care of those built-in exceptions
			RegisterAdditionalDetailsHandler<InstrumentedException>(InstrumentedExceptionAdditionalDetails);

			
			// Then we take care of the implemented ones
			List<MemberInfo> lstMembers = AssemblyAssistant.CollectAllImplementations(null, typeof(ExceptionOwnerAttribute), typeof(AdditionalDetailsHandlerAttribute));
			foreach(MemberInfo mi in lstMembers)
			{
				AdditionalDetailsHandlerAttribute ada = mi.GetAttribute<AdditionalDetailsHandlerAttribute>(false);
				Type tpException = ada.Type;
				if(!typeof(Exception).IsAssignableFrom(tpException))
				{
					InstrumentedException ex = new InstrumentedException("Additional details handler is registered for wrong class (not exception)");
					ex.AddAdditionalDetailsEntry("Registered for", tpException.FullName);
					throw ex;
				}
				GenericDelegateHandler gdh = new GenericDelegateHandler((MethodInfo)mi, tpException);
				RegisterAdditionalDetailsHandler(ada.Type, gdh.Execute);
			}
		}
		public static void RegisterAdditionalDetailsHandler<T>(SpecificExceptionAdditionalDetailsHandler handler) where T : Exception
		{
			Type tp = typeof(T);
			RegisterAdditionalDetailsHandler(tp, handler);
		}
		public static void RegisterAdditionalDetailsHandler(Type type, SpecificExceptionAdditionalDetailsHandler handler)
		{
			s_AdditionalDetailsHandlers[type] = handler;
		}
		/// <summary>
		/// Uses the nearest handler along the base-type chain. Without one the result is null and
		/// no details are written.
		/// </summary>
		private static SpecificExceptionAdditionalDetailsHandler GetAdditionalDetailsHandler(Type tpException, bool bRecursive)
		{
			SpecificExceptionAdditionalDetailsHandler handler = null;
			do
			{
				if(s_AdditionalDetailsHandlers.TryGetValue(tpException, out handler)) break;
				if(!bRecursive) break;
				tpException = tpException.BaseType;
			}
			while(tpException!= null);
			return handler;
		}

		private static string InstrumentedExceptionAdditionalDetails(Exception ex)
		{
			InstrumentedException ie = (InstrumentedException)ex;
			if(ie.AdditionalDetails.IsNotEmpty())
			{
				// Multi-line details start on a new line so the indentation added by
				// TraceExceptionAtLevel lines them up.
				return "Additional Details: " + (ie.AdditionalDetails.Contains("\n") ? "\n" : "") + ie.AdditionalDetails;
			}
			return "";
		}

		#endregion Implement Handlers

		#region Implement internal methods

		internal class ExceptionChannel
		{
			public LoggingChannel Channel;
			public LoggingLevel Level;
		}
		internal static void TraceExceptionAtLevel(LoggingChannel.Buffer buffer, Exception ex, int nLevel)
		{
			// The prefix is as wide as "Level 000: ", so detail lines line up under the message.
			// Levels above 999 widen the header beyond it.
			string strPrefix = new string(' ', "Level 000: ".Length);
			string header = String.Format("Level {0:000}: {1} ({2})", nLevel, ex.Message, ex.GetType().FullName);
			string adddetails = "";

			SpecificExceptionAdditionalDetailsHandler handler = GetAdditionalDetailsHandler(ex.GetType(), true);
			if(handler != null)
				adddetails = handler(ex);

			StringBuilder sb = buffer.Builder;
			sb.Append(header).Append(Environment.NewLine);
			if(ex.TargetSite != null)
				sb.Append(strPrefix).Append("Occurred: ").Append(MethodInfoDisplay(ex.TargetSite)).Append(Environment.NewLine);
			if(adddetails.Length > 0)
			{
				// Splits on \n and strips \r, so both \n and \r\n separators give one prefixed
				// line each.
				string[] lines = adddetails.Split("\n".ToCharArray());
				foreach(string line in lines)
				{
					string l = line.Replace("\r", "");
					sb.Append(strPrefix).Append(l).Append(Environment.NewLine);
				}
			}
		}

		[System.Flags]
		public enum TraceDetails
		{
			Messages = 1,
			Raw = 2,
			VitalContext = 4,
			HttpContext = 8,
			Shallow = Messages,
			Full = Messages|Raw|VitalContext|HttpContext
		}

		/// <summary>
		/// Writes the exception through its own writer if it implements ILoggingExceptionWriter,
		/// otherwise through the default writer, then follows the base-type channel and the inner
		/// exception. channelsToExclude is shared across the whole recursion, so each channel
		/// receives a given trace at most once, and cycles between channels end.
		/// </summary>
		private static void _Trace(LoggingChannel channel, LoggingLevel level, Exception ex, string strHeader, bool bRecursive, TraceDetails scope, List<Guid> channelsToExclude = null)
		{
			channelsToExclude = channelsToExclude ?? new List<Guid>();
			#region Sanity checks
			if(channel == null)
			{
				return;
			}
			if(channel.IsDisposed)
			{
				return;
			}
			if(ex == null)
			{
				return;
			}
			if(channel.Id.In(channelsToExclude)) return;
			#endregion

			channelsToExclude.Add(channel.Id);

			// The usage count is held for the whole evaluation and released in finally, so a
			// concurrent dispose cannot tear down the channels partway through.
			Singleton<ExceptionInstrumentation>.Instance.AddUsage(); // So that we don't loose access to singleton in the middle of evaluation
			string strStart = strHeader;
			string tp = "EXCEPTION (" + ex.GetType().FullName + ")";
			if(String.IsNullOrEmpty(strHeader)) strHeader = ex.Message;
			try
			{
				// Handle the trace of the exception with primary handler
				ILoggingExceptionWriter writer = ex as ILoggingExceptionWriter ?? DefaultExceptionWriter;
				// bHandled is true when the default writer is used. A failure there is rethrown,
				// while a failure in a custom writer falls back to the default writer.
				bool bHandled = ReferenceEquals(writer, DefaultExceptionWriter);
				bool bWritten;
				try
				{
					bWritten = writer.WriteException(ex, channel, level, tp, strHeader, "", "", scope);
					// A custom writer that reports success has handled the whole chain, so the
					// base-type and inner-exception passes are skipped.
					if(bWritten && !bHandled) 
						bRecursive = false;
				}
				catch
				{
					if((bHandled)) throw;

					// just ignore - we'll do the default anyway...
					bWritten = false;
				}

				// Handler did not perform any tracing - do default
				if(!bWritten && !bHandled)
				{
					DefaultExceptionWriter.WriteException(ex, channel, level, tp, strHeader, "", "", scope);
				}

				// Now take care of nested exceptions and recursion
				if(bRecursive)
				{
					Type tpNextLevel = ex.GetType().BaseType;
					ExceptionChannel ch = Singleton<ExceptionInstrumentation>.Instance.GetChannel(tpNextLevel);
					if(ch != null)
					{
						// Passes bRecursive false so the base-type channel writes only this
						// exception and does not walk further up or into inner exceptions a second
						// time.
						_Trace(ch.Channel, level, ex, strStart, false, scope, channelsToExclude);
					}

					Exception iex = ex.InnerException;
					if(iex != null)
					{
						// The inner exception is looked up without base-type fallback, so it goes
						// only to a channel registered for its exact type. Otherwise the recursion
						// stops here.
						ExceptionChannel ch2 = Singleton<ExceptionInstrumentation>.Instance.GetChannel(iex.GetType(), false);
						if(ch2 != null)
							_Trace(ch2.Channel, level, iex, strStart, true, scope, channelsToExclude);
					}
				}
			}
			catch(Exception ex2)
			{
				// Gives up silently when the failure came from a security exception or from the
				// internal channel, so a broken internal channel does not recurse into itself.
				if(ex is LoggingSecurityException || channel.Equals(Instance.InternalChannel)) return;

				LoggingException lex = new LoggingException("While tracing exception " + ex.Message + " (" + ex.GetType().FullName + ")"
					+ (strStart.IsNotEmpty() ? "\nOriginal header: " + strStart : ""), ex2);
				ExceptionChannel ch = Singleton<ExceptionInstrumentation>.Instance.GetChannel(lex.GetType(), false);
				if(ch != null)
					_Trace(ch.Channel, level, lex, "", false, TraceDetails.Full);
			}
			finally
			{
				Singleton<ExceptionInstrumentation>.Instance.RemoveUsage(); // We've got access or some exception was thrown - remove usage
			}
		}
		/// <summary>
		/// container holds hash codes of visited channels, so a channel reached through several
		/// entries is listed once. Distinct channels with equal hash codes would be dropped.
		/// </summary>
		private static void GetAllNestedChannels(object o, ref List<int> container, ref List<LoggingChannel> lst)
		{
			// temporary list works around possible recursion problems
			if(container.Contains(o.GetHashCode())) return;

			LoggingChannel ch = null;
			if(o is ExceptionChannel)
			{
				ch = ((ExceptionChannel)o).Channel;
			}
			else if(o is LoggingChannel)
			{
				ch = (LoggingChannel)o;
			}
			else if(o is Stack)
			{
				Stack stk = o as Stack;
				foreach(object oo in stk)
				{
					GetAllNestedChannels(oo, ref container, ref lst);
				}
			}

			if(ch != null)
			{
				lst.Add(ch);
				container.Add(ch.GetHashCode());
			}
		}

		#endregion Implement internal methods
	}
}
