/*
 * Declares the fixed-length export exceptions on top of InstrumentedException, with
 * CallbackException derived from FLExportException so that a catch of FLExportException also
 * catches callback failures.
 */
using System;
using System.Runtime.Serialization;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.IO.FixedLength.Export {

	[ Serializable ]
	public class FLExportException : InstrumentedException {
		public FLExportException( string strMsg ) : base( strMsg ) {}
		/// <summary>
		/// Deserialization constructor; it hands the stored state to the base so the [Serializable]
		/// exception can be rebuilt.
		/// </summary>
		protected FLExportException( SerializationInfo si, StreamingContext sc ) : base( si, sc ) {}
		public FLExportException( string strMsg, Exception inner ) : base( strMsg, inner ) {}
	}

	/// <summary>
	/// Subclasses of this type also need a protected (SerializationInfo, StreamingContext)
	/// constructor like the one below.
	/// </summary>
	[ Serializable ]
	public class CallbackException : FLExportException {
		public CallbackException( string strMsg ) : base( strMsg ) {}
		protected CallbackException( SerializationInfo si, StreamingContext sc ) : base( si, sc ) {}
		public CallbackException( string strMsg, Exception inner ) : base( strMsg, inner ) {}
	}

}
