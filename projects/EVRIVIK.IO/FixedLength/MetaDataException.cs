/*
 * Declares a serializable exception for fixed-length IO metadata; each constructor just forwards
 * to InstrumentedException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Xml.Serialization;

using EVRIVIK.Instrumentation;

namespace EVRIVIK.IO.FixedLength
{
	[Serializable]
	public class MetaDataException : InstrumentedException
	{
		public MetaDataException(string strMsg) : base(strMsg)
		{
		}

		/// <summary>
		/// Deserialization calls this constructor to rebuild the exception from its stored data.
		/// </summary>
		protected MetaDataException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}

		public MetaDataException(string strMsg, Exception inner) : base(strMsg, inner)
		{
		}
	}
}
