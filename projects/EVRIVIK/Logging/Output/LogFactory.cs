using System;
using System.Collections.Specialized;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using System.Reflection;

namespace EVRIVIK.Logging.Output
{
	/// <summary>
	/// LogFactory provides a method of creating <see cref="Log"/>
	/// obtjects.  These objects are primarily used to write log
	/// messages.
	/// </summary>
	public class LogFactory
	{
		/// <summary>
		/// Create a log object of the specified LogType.
		/// </summary>
		/// <param name="owner">The logging manager that owns the logging object</param>
		/// <param name="logType">The type of log to create.</param>
		/// <param name="mapConstructorParams">The parameters (as name/value pair) used to construct log object</param>
		/// <param name="mapPrefixParams">Prefix parameters to be used when writing log textual representation</param>
		/// <param name="mapMultifileParams">Multifile log options (file switching rules)</param>
		/// <returns>An object of the specified log type.</returns>
		public static ILog CreateLog(LoggingChannel owner, string logType, NameValueCollection mapConstructorParams,
			NameValueCollection mapPrefixParams = null, NameValueCollection mapMultifileParams = null)
		{
			// Evaluate log reference
			mapConstructorParams = mapConstructorParams ?? new NameValueCollection();
			// A null implementation means the resolved type is NoLogging, and the caller then gets
			// null rather than a log object.
			ILogImplementation impl = ResolveImplementation(logType);
			if(impl!= null)
			{
				Type logClassType = null;
				Type[] constructorParameterTypes = null;
				// The implementation picks the concrete class and the parameter signature. That
				// signature is used first to find a matching constructor, and otherwise to find an
				// Init method.
				impl.ActivationInstructions(logType, mapConstructorParams, out logClassType, out constructorParameterTypes);

				// Create and configure log object
				return CreateLog(owner, logClassType, constructorParameterTypes, mapConstructorParams, mapPrefixParams, mapMultifileParams);
			}
			// Otherwise we do not want logging
			return null;
		}


		static private ILog CreateLog(LoggingChannel owner, Type logClassType, Type[] constructorParameterTypes,
			NameValueCollection mapConstructorParams, NameValueCollection mapPrefixParams, NameValueCollection mapMultifileParams)
		{
			ILog log = null;

			// Check constructor params
			if(mapConstructorParams == null) 
			{
				throw new ArgumentNullException("mapConstructorParams","Missing");
			}

			// Create log object
			try
			{
				// Check if log type has constructor for these parameters
				ConstructorInfo ctor = logClassType.GetConstructor(constructorParameterTypes);
				// With no constructor matching the signature, the class must have a parameterless
				// constructor plus a public Init taking exactly those parameter types. Otherwise
				// InvalidOperationException is raised.
				if(ctor!=null)
				{
					// Construct object
					log = (Log)ctor.Invoke(Serialize.MethodCallParameters(ctor,mapConstructorParams));
				}
				else
				{
					// Find default constructor
					ctor = logClassType.GetConstructor(new Type[] {});
					if(ctor==null) throw new InvalidOperationException("Class specified for logging does not have default constructor");

					// Find init method
					MethodInfo methodInit = logClassType.GetMethod("Init", constructorParameterTypes);
					if(methodInit == null) throw new InvalidOperationException("Class specified for logging does not imlement method Init with expected parameters");

					// Create and configure object
					log = (ILog)ctor.Invoke(new object[] {});
					methodInit.Invoke(log, Serialize.MethodCallParameters(methodInit, mapConstructorParams));
				}
			}
			catch(TargetInvocationException invEx)
			{
				// The exception raised inside the constructor or Init is rethrown in place of the
				// reflection wrapper, so callers see the real failure.
				if(invEx.InnerException != null) throw invEx.InnerException;
				throw invEx;
			}
			catch(Exception ex)
			{
				throw ex;
			}

			// Register the log with the logging channel
			log.Channel = owner;

			// Check if any prefix configuration is needed
			if(mapPrefixParams != null)
			{
				// Check if optional prefix configuration method exists
				MethodInfo methodPrefix = logClassType.GetMethod("ConfigurePrefixOptions");
				MethodInfo methodFormat = logClassType.GetMethod("Format");
				MethodInfo methodSetup = logClassType.GetMethod("Setup");
				MethodInfo methodConfigure = logClassType.GetMethod("Configure");
				// Only the first method found in this order is called: ConfigurePrefixOptions,
				// Format, Setup, Configure. Adding an earlier-named public method to a log class
				// silently changes which one receives the prefix parameters.
				MethodInfo method = AssistedValueExtenders.Coalesce(new MethodInfo[] { methodPrefix, methodFormat, methodSetup, methodConfigure });
				try
				{
					// A class with none of these methods ignores prefix parameters without error.
					if(method != null)
						method.Invoke(log, Serialize.MethodCallParameters(method, mapPrefixParams));
				}
				catch(TargetInvocationException invEx)
				{
					if(invEx.InnerException != null) throw invEx.InnerException;
					throw invEx;
				}
				catch(Exception ex)
				{
					throw ex;
				}
			}

			// Check if Multifile configuration parameters are any
			if(log is ThreadSafeMultiFileLog)
			{
				// Multifile rules apply only to ThreadSafeMultiFileLog instances. For any other
				// class they are dropped even when supplied.
				if(mapMultifileParams != null)
				{
					MethodInfo methodMfConfig = logClassType.GetMethod("ConfigureRules");
					try
					{
						if(methodMfConfig != null)
							methodMfConfig.Invoke(log, Serialize.MethodCallParameters(methodMfConfig, mapMultifileParams));
					}
					catch(TargetInvocationException invEx)
					{
						if(invEx.InnerException != null) throw invEx.InnerException;
						throw invEx;
					}
					catch(Exception ex)
					{
						throw ex;
					}
				}
			}
			return log;
		}

		/// <summary>
		/// Any string that is not a LogType name maps to Undefined, and callers treat that as a
		/// type name to resolve.
		/// </summary>
		static public LogType ResolveType(string strType)
		{
			LogType type;
			int nType;
			if(EnumElement.Match(typeof(LogType),strType,out nType))
			{
				type = (LogType)nType;
			}
			else
			{
				type = LogType.Undefined;
			}
			return type;
		}

		static private ILogImplementation ResolveImplementation(string logReference)
		{
			// Get log type from string
			LogType type = ResolveType(logReference);
			// Undefined means logReference names a type, not a built-in kind, so it is resolved
			// through AssemblyAssistant.
			if(type==LogType.Undefined)
			{
				// Otherwise logReference should be an assembly qualified name of a type, 
				// where implementation assumes one of (in priority order):
				// 
				//		1. Implements ILogImplementation
				//		2. Implements Log
				//
				Type implType = AssemblyAssistant.ResolveType(logReference);
				if(implType == null)
				{
					// If it can't be resolved, we can't do anything
					throw new System.ArgumentException("The requested log reference cannot be resolved: " + logReference);
				}

				// Implements ILogImplementation
				if(typeof(ILogImplementation).IsAssignableFrom(implType))
				{
					// The type needs a public parameterless constructor, since
					// Activator.CreateInstance is called with no arguments.
					return (ILogImplementation) Activator.CreateInstance(implType);
				}

				// Implements Log
				else if(typeof(Log).IsAssignableFrom(implType))
				{
					Type[] constructorParameterTypes = null;
					ConstructorInfo[] ctors = implType.GetConstructors();
					if(ctors.Length != 0)
					{
						// Only the first constructor reported by reflection is examined.
						// Reflection does not guarantee that order, so on a class with several
						// constructors the chosen signature may vary.
						ConstructorInfo ctor = ctors[0];
						ParameterInfo[] args = ctor.GetParameters();
						// One-parameter and parameterless signatures are ignored here. Only two or
						// more parameters count as initialization parameters.
						if(args.Length > 1)
						{
							constructorParameterTypes = new Type[args.Length];
							for(int i=0; i<args.Length; ++i)	
							{	
								constructorParameterTypes[i] = args[i].ParameterType;
							}
						}
					}

					// If we couldn't deduce constructor parameters, try init method
					if(constructorParameterTypes == null)
					{
						MethodInfo methodInit = implType.GetMethod("Init");
						if(methodInit != null)
						{
							ParameterInfo[] args = methodInit.GetParameters();
							// The same more-than-one-parameter rule applies to Init, and an
							// overloaded Init makes GetMethod throw AmbiguousMatchException.
							if(args.Length > 1)
							{
								constructorParameterTypes = new Type[args.Length];
								for(int i=0; i<args.Length; ++i)	
								{	
									constructorParameterTypes[i] = args[i].ParameterType;
								}
							}
						}
					}

					// There should be some init parameters
					if(constructorParameterTypes == null || constructorParameterTypes.Length == 0)
						throw new System.InvalidOperationException("The log implementation does not support initialization parameters: " + logReference);

					return new ResolvedLogs(implType, constructorParameterTypes);
				}

				// None
				else
				{
					throw new System.ArgumentException("The requested log reference does not implement neither ILogImplementation nor Log: " + logReference);
				}
			}
			else
			{
				// Should we build log at all
				if(type == LogType.NoLogging)
				{
					// Do not log
					return null;
				}

				// Return built-in impl. types
				return new BuiltInLogs();
			}
		}
	}

	/// <summary>
	/// The Text, XML and HTML formats exclude one another. Any assignment to one of them, even
	/// false, clears the others and sets that one true.
	/// </summary>
	public class DetailsFlags
	{
		private bool m_Text = true;
		private bool m_XML = false;
		private bool m_HTML = false;

		public bool Encrypted
		{ get; set; }

		public bool Text
		{
			get { return m_Text; }
			set
			{
				ResetFormat();
				m_Text = true;
			}
		}
		public bool XML
		{
			get { return m_XML; }
			set
			{
				ResetFormat();
				m_XML = true;
			}
		}
		public bool HTML
		{
			get { return m_HTML; }
			set
			{
				ResetFormat();
				m_HTML = true;
			}
		}

		private void ResetFormat()
		{
			m_Text = m_XML = m_HTML = false;
		}

		/// <summary>
		/// Anything other than plain unencrypted text counts as complex, and NormalizeContent then
		/// leaves Details untouched.
		/// </summary>
		public bool IsComplex { get => Encrypted || !Text; }
	}

	public class Context
	{
		public Context ParentContext
		{ get; set; }

		public string Type
		{ get; set; }

		public string Ref
		{ get; set; }

		public object Obj
		{ get; set; }
	}

	public class WriteRequest
	{
		private static object s_Lock = new object();
		private static long s_NextRequestCounter = 0;

		private static long NextRequestCounter()
		{
			lock (s_Lock)
			{
				s_NextRequestCounter++;
				return s_NextRequestCounter;
			}
		}

		/// <summary>
		/// Field initializers run once per construction, so each request records its own sequence
		/// number, time, thread and Windows identity as of creation on the caller's thread.
		/// </summary>
		public long				RequestCounter = NextRequestCounter();
		public Guid				EntryID = Guid.NewGuid();

		public DateTime			RequestTime = DateTime.Now;
		public int				RequestThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
		public string			RequestThreadPrincipal = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
		public DateTime			LogStartTime;
		public string			RequestThreadIdentity;
		public bool				UseTimestamp;
		public bool				UseThread;
		public int				IdentityWidth;
		public bool				UsePrincipal;
		public int				LevelPadding;
		public int				PrincipalWidth;
		public bool				HTMLText;

		public LoggingLevel		Level;
		public string			Category;

		public string			Subject;
		public string			Details;
		public DetailsFlags		Flags = new DetailsFlags();

		public Context			Context;

		public string			Tag;

		/// <summary>
		/// This throws if Subject is null, so Subject must be set before NormalizeContent or these
		/// properties are used.
		/// </summary>
		public bool MultiLineSubject { get => Subject.Contains("\n"); }
		public string SubjectFirstLine { get => Subject.FirstLine(); }
		public void NormalizeContent()
		{
			if (!MultiLineSubject) return;

			string firstLine = Subject.FirstLine();
			// For simple text, everything after the first line moves to the front of Details. For
			// complex content it is discarded, and only the first line is kept.
			if (!Flags.IsComplex)
			{
				int nIdx = Subject.IndexOf('\n');
				string subject2 = Subject.SafeSubstring(nIdx + 1);
				if (Details.IsNullOrEmpty())
					Details = subject2;
				else
				{
					var sb = new System.Text.StringBuilder();
					sb.AppendLine(subject2);
					sb.AppendLine(Details);
					Details = sb.ToString();
				}
			}
			Subject = firstLine;
		}
	}
}
