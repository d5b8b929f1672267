/*
 * Defines the error raised when configuration cannot be accessed: each constructor hands the
 * instrumented base exception the same fixed message, with optional extra details, an inner
 * exception, or both.
 */
using System;

namespace EVRIVIK.Configuration
{
	#region Configuration Exception

	[Serializable()]
	public class ConfigurationException : EVRIVIK.Instrumentation.InstrumentedException
	{
		private const string constConfigurationExceptionMessage = "Access to Configuration Failed";

		/// <summary>
		/// The constructors are internal, so only code in this assembly can raise this exception.
		/// </summary>
		internal ConfigurationException() : base(ConfigurationException.constConfigurationExceptionMessage) {}

		internal ConfigurationException(string additionalDetails) 
			: base (ConfigurationException.constConfigurationExceptionMessage, additionalDetails) {}

		internal ConfigurationException(Exception inner) : base (ConfigurationException.constConfigurationExceptionMessage, inner) {}

		internal ConfigurationException(string additionalDetails, Exception inner) 
			: base (ConfigurationException.constConfigurationExceptionMessage, additionalDetails, inner) {}
	}

	#endregion
}
