/*
 * Abstract base for encryptors whose derived classes supply only the byte-level ExecuteEncrypt and
 * ExecuteDecrypt. Encrypt(object, Type) turns strings, byte arrays, DateTime values and other
 * value types into bytes. It may put a clear MetaData header (type code and text encoding) ahead
 * of the payload, encrypts only the payload, and returns raw bytes or Base64 text. Decrypt(object,
 * Type) reverses this: it decodes the input, decrypts, strips the header and rebuilds the
 * requested type. Batch overloads for arrays and lists, DataRequest for DataTables and rows, and
 * reflection over string and byte[] members all drive those two methods through an Operation2Type
 * delegate. RethrowExceptions and DefaultStringEncoding are static and shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization;

using EVRIVIK.Instrumentation;
using EVRIVIK.Common;
using EVRIVIK.Internal;
using EVRIVIK.IO;
using static EVRIVIK.Security.Crypt.Asymmetric;

namespace EVRIVIK.Security.Crypt
{
	/// <summary>
	/// Each public entry point reaches the abstract ExecuteEncrypt/ExecuteDecrypt through
	/// _Encrypt/_Decrypt. Those wrappers pass a leading metadata header through unencrypted and
	/// call Reset when the derived step throws.
	/// </summary>
	public abstract class EncryptionImplementation : IDisposable
	{
		/// <summary>
		/// If set to true - the code will throw an exception for any uncaught errors in the methods that do not return the value.
		/// If set to false - the code will trap the exception and output the diagnostic message if Trace statement is enabled
		/// In both cases the method will leave inner buffer unmodified in case of an error, so there'll be no change in the input / output arrays.
		/// </summary>
		public static bool RethrowExceptions = true;
		/// <summary>
		/// Set to true by SetUseMachineKeySet together with the KeyService call.
		/// </summary>
		public static bool UseMachineKeySet = false;
		/// <summary>
		/// Read by each new instance's field initializer, so changing it later does not alter the
		/// StringEncoding of instances already created.
		/// </summary>
		public static Encoding DefaultStringEncoding = Encoding.Unicode;
		/// <summary>
		/// Used to turn strings into bytes before encryption and back after decryption. Its class
		/// is compared with DefaultStringEncoding's class to decide whether a string gets a
		/// metadata header.
		/// </summary>
		public Encoding StringEncoding = DefaultStringEncoding;
		
		/// <summary>
		/// MetaDataEnabled controls how string and/or binary data are encrypted and decrypted. If enabled - you'll be able to control the type of decrypted data and a type of textual encoding,
		/// if disabled - all decrypted objects will be of type of encrypted object, for string - it'll be string, for byte arrays - the array.
		/// This also controls how objects and properties are encrypted - data may become less portable, especially with interim object like DataTable.
		/// In fact, this happens only when this option opposes the default encoding/type. This property - allows to be more compact / more portable between.NET languages/versions
		/// on one hand, and to be more type-safe and more flexible with encryption on the other hand.
		/// Generally, MD encryption is more useful in cryptography, while disabled mode - is more useful during implementation/promotion phases (data transition)
		/// </summary>
		public bool MetaDataEnabled = true;
		
		/// <summary>
		/// Fixed-length header: the MDIdentifier marker, then TypeCode and TextEncoding each stored
		/// as a short. With the 8-byte marker and 2-byte shorts, SizeOf is 8 + 2 * 2 = 12.
		/// </summary>
		internal class MetaData
		{
			public TypeCode TypeCode { get; set; }
			public TextEncoding TextEncoding { get; set; }

			/// <summary>
			/// Each marker byte is replaced by its bitwise complement, so the stored marker is the
			/// inverted form of the listed values. SizeOf is computed only after the marker exists.
			/// </summary>
			static MetaData()
			{
				MDIdentifier = new byte[]{ 83, 67, 84, 69, 78, 67, 77, 68 };
				for (int i = 0; i < MDIdentifier.Length; i++) {
					MDIdentifier[i] = (byte)~MDIdentifier[i];
				}
				s_SizeOf = MDIdentifier.Length + 2 * sizeof(short);
			}
			
			/// <summary>
			/// A segment is first materialized through FromSegment, so the recorded type code
			/// describes that result rather than the ArraySegment struct. TextEncoding is recorded
			/// only when an encoding is passed; otherwise it keeps the enum's default value.
			/// </summary>
			public void Init(object obj, Encoding textEncoding) {
				if (obj is ArraySegment<byte>) {
					obj = ((ArraySegment<byte>)obj).FromSegment(true);
				}
				TypeCode = ValueAssistant.GetTypeCode(obj.GetType());
				if (textEncoding != null) TextEncoding = EVRIVIK.IO.EncodingProvider.DescribeEncoding(textEncoding);
			}
			
			/// <summary>
			/// Both properties map the stored codes back through ValueAssistant and
			/// EncodingProvider. PrepareDecryptionOutput relies on them to rebuild the original
			/// value.
			/// </summary>
			public Type Type { get { return ValueAssistant.GetType(TypeCode); } }
			public Encoding Encoding { get { return EVRIVIK.IO.EncodingProvider.GetEncoding(TextEncoding); } }
			
			/// <summary>
			/// Layout is marker, then type code, then encoding, matching the offsets FromBytes
			/// reads.
			/// </summary>
			public byte[] ToBytes() {
				return ByteArray.Combine( MDIdentifier, ((short)TypeCode).ToBytes(), ((short)TextEncoding).ToBytes() );
			}
			
			/// <summary>
			/// The type code is read right after the marker and the encoding from the last two
			/// bytes. The buffer must therefore be exactly SizeOf bytes, which ProcessIncomingData
			/// ensures by splitting at SizeOf.
			/// </summary>
			public static MetaData FromBytes(ArraySegment<byte> mdBuffer) {
				ArraySegment<byte> typeCode = mdBuffer.Mid(MDIdentifier.Length, sizeof(short));
				ArraySegment<byte> textEncoding = mdBuffer.Right(sizeof(short));
				
				return new MetaData(){
					TypeCode = (TypeCode)typeCode.ToStruct<short>(),
					TextEncoding = (TextEncoding)textEncoding.ToStruct<short>()
				};
			}
			
			public static readonly byte[] MDIdentifier;
			private static int s_SizeOf;
			public static int SizeOf { get { return s_SizeOf; } }
			
			/// <summary>
			/// Only input that begins with the marker is treated as carrying a header. Example: a
			/// 12-byte header followed by 5 payload bytes is split into header and a 5-byte
			/// segment, the header is parsed into md, and the 5-byte segment is returned. Input
			/// without the marker is returned unchanged with md null.
			/// </summary>
			public static ArraySegment<byte> ProcessIncomingData(ArraySegment<byte> dataInput, out MetaData md) {
				md = null;
				ArraySegment<byte> mdBuffer = default(ArraySegment<byte>);
				ArraySegment<byte> inputData = dataInput;
				if (dataInput.StartsWith(MDIdentifier)) {
					List<ArraySegment<byte>> splited = dataInput.Split(SizeOf);
					inputData =  splited[1];
					mdBuffer = splited[0];
					md = FromBytes(mdBuffer);
				}
				return inputData;
			}
			/// <summary>
			/// Same split, but it returns the header as raw bytes so _Encrypt and _Decrypt can
			/// carry it past the cipher without parsing it.
			/// </summary>
			public static ArraySegment<byte> ProcessIncomingData(ArraySegment<byte> dataInput, out byte[] md) {
				md = null;
				ArraySegment<byte> mdBuffer = default(ArraySegment<byte>);
				ArraySegment<byte> inputData = dataInput;
				if (dataInput.StartsWith(MDIdentifier)) {
					List<ArraySegment<byte>> splited = dataInput.Split(SizeOf);
					inputData =  splited[1];
					mdBuffer = splited[0];
					md = mdBuffer.FromSegment(true);
				}
				return inputData;
			}
		}
		
		/// <summary>
		/// Receives only payload bytes; any metadata header has already been removed by _Encrypt.
		/// </summary>
		protected abstract byte[] ExecuteEncrypt(ArraySegment<byte> data);
		/// <summary>
		/// Receives only ciphertext; a clear header in front of it has already been removed by
		/// _Decrypt.
		/// </summary>
		protected abstract byte[] ExecuteDecrypt(ArraySegment<byte> data);
		
		#region Inner Encrypt Routine and supporting items

        /// <summary>
        /// Switches KeyService to the machine key set and records that in the static flag for all
        /// instances.
        /// </summary>
        public static void SetUseMachineKeySet()
		{
			KeyService.UseMachineKeySet();
			UseMachineKeySet = true;
		}

		/// <summary>
		/// Null yields a default segment. md is filled before conversion, including for segment
		/// input. The string and byte[] checks come before the generic value-type branch. A
		/// DateTime is stored as its Ticks long, which PrepareDecryptionOutput rebuilds with new
		/// DateTime(long). Any other reference type throws ArgumentException.
		/// </summary>
		internal static ArraySegment<byte> PrepareInputForEncryption(object src, Encoding textEncoding, MetaData md = null)
		{
			if (src == null) return default(ArraySegment<byte>);
			if (md != null) {
				md.Init(src, textEncoding);
			}
			if (src is ArraySegment<byte>) {
				// It will passthru in this call and return the same exact object
				return (ArraySegment<byte>)src;
			}
			else if (src is string) {
				return TextIO.BytesFromString(src.ToString(), textEncoding).ToSegment();
			}
			else if (src is byte[]) {
				return ((byte[])src).ToSegment();
			}
			else if (src is DateTime) {
				return ((DateTime)src).Ticks.ToBytes().ToSegment();
			}
			else if (src.GetType().IsValueType) {
				return ByteArray.ToBytesUnsafe(src).ToSegment();
			}
			throw new ArgumentException("Unsupported data type");
		}
		
		/// <summary>
		/// Typed wrapper that casts the result of the overload below.
		/// </summary>
		internal static TEnc PrepareEncryptionOutput<TEnc>(byte[] encrypted)
		{
			return (TEnc)PrepareEncryptionOutput(encrypted, typeof(TEnc));
		}
		
		/// <summary>
		/// Only a byte[] target returns the raw cipher; every other target type receives the cipher
		/// as Base64 text.
		/// </summary>
		internal static object PrepareEncryptionOutput(byte[] encrypted, Type tpEnc)
		{
			if (tpEnc.Equals(typeof(byte[]))) return encrypted;
			return Base64.BufferToString(encrypted);
		}
		
		/// <summary>
		/// A string is tried as Base64 first. If that yields null or empty bytes, the string itself
		/// is encoded with textEncoding and decrypted as-is. Null yields a default segment, and
		/// types other than segment, byte[] or string throw ArgumentException.
		/// </summary>
		internal static ArraySegment<byte> PrepareInputForDecryption(object src, Encoding textEncoding) {
			if (src == null) return default(ArraySegment<byte>);
			if (src is ArraySegment<byte>) {
				return (ArraySegment<byte>)src;
			}
			else if (src is byte[]) {
				return ((byte[])src).ToSegment();
			}
			else if (src is string) {
                byte[] buf = Base64.StringToBuffer((string)src);
                if (buf.IsNullOrEmpty())
                    buf = TextIO.BytesFromString(src as string, textEncoding);
			    return buf.ToSegment();
			}
			throw new ArgumentException("The input could be either a string or byte[]");
 		}
        
		/// <summary>
		/// Passes no metadata on, so the conversion depends only on TData and textEncoding.
		/// </summary>
		internal static TData PrepareDecryptionOutput<TData>(byte[] decrypted, Encoding textEncoding, MetaData md = null)
		{
			return (TData)PrepareDecryptionOutput(decrypted, typeof(TData), textEncoding, null);
		}
		
		/// <summary>
		/// A byte[] target always gets the plain bytes. Without md, the target type alone picks the
		/// conversion. With md, the header's type and encoding rebuild the original value, which is
		/// then converted to the target through ValueAssistant when the types differ. Example: an
		/// encrypted Int32 asked for as string is rebuilt as an int, then converted with
		/// ToType(string). Any exception yields null.
		/// </summary>
		internal static object PrepareDecryptionOutput(byte[] decrypted, Type tpData, Encoding textEncoding, MetaData md = null)
		{
			try {
				if (tpData.Equals(typeof(byte[]))) return decrypted;
				if (md == null) {
					if (tpData.Equals(typeof(string))) return TextIO.StringFromBytes(decrypted, textEncoding);
					if (tpData.Equals(typeof(DateTime))) return new DateTime(ByteArray.ToStruct<long>(decrypted));
					return ByteArray.FromBytesUnsafe(decrypted, tpData);
				}
				// Handle cases where MD was available in the buffer
				object d = null;
				if (md.Type.Equals(typeof(string))) d = TextIO.StringFromBytes(decrypted, md.Encoding);
				else if (md.Type.Equals(typeof(DateTime))) d = new DateTime(ByteArray.ToStruct<long>(decrypted));
				else d = ByteArray.FromBytesUnsafe(decrypted, md.Type);
				if (tpData.Equals(md.Type)) return d;
				ValueAssistant va = d.AssistedObjectValue();
				return va.ToType(tpData);
			}
			catch {
				return null;
			}
		}
        
		// We'll check for the MD in the beginning, if it's there - we'll replace and proceed
		protected virtual byte[] _Encrypt(byte[] data, int start = 0, int length = -1)
		{
			return _Encrypt(data.ToSegment(start, length));
		}
		
		/// <summary>
		/// Array-range convenience that lets derived classes call the segment-based abstract
		/// method.
		/// </summary>
		protected byte[] ExecuteEncrypt(byte[] data, int start = 0, int length = -1)
		{
			return ExecuteEncrypt(data.ToSegment(start, length));
		}
		
		/// <summary>
		/// Array-range convenience for the segment-based abstract decrypt.
		/// </summary>
		protected byte[] ExecuteDecrypt(byte[] data, int start = 0, int length = -1)
		{
			return ExecuteDecrypt(data.ToSegment(start, length));
		}
		
		// We'll check for the MD in the beginning, if it's there - we'll replace and proceed
		protected virtual byte[] _Encrypt(ArraySegment<byte> data)
		{
			byte[] existingMD = null;
			ArraySegment<byte> newData = MetaData.ProcessIncomingData(data, out existingMD);
			byte[] encrypted = null;
			
			try {
				encrypted = ExecuteEncrypt(newData);
			}
			catch {
				Reset();
				throw;
			}
			
			if (existingMD != null) {
				encrypted = ByteArray.Combine(existingMD, encrypted);
			}
			return encrypted;
		}
        
		// We'll check for the MD in the beginning, if it's there - we'll replace and proceed
		protected virtual byte[] _Decrypt(byte[] data, int start = 0, int length = -1) {
			return _Decrypt(data.ToSegment(start, length));
		}
		
		// We'll check for the MD in the beginning, if it's there - we'll replace and proceed
		protected virtual byte[] _Decrypt(ArraySegment<byte> data) {
			byte[] existingMD = null;
			ArraySegment<byte> newData = MetaData.ProcessIncomingData(data, out existingMD);
			byte[] decrypted = null;
			
			try {
				decrypted = ExecuteDecrypt(newData);
			}
			catch {
				Reset();
				throw;
			}
			if (existingMD != null) {
				decrypted = ByteArray.Combine(existingMD, decrypted);
			}
			return decrypted;
		}
		
		/// <summary>
		/// Byte-level entry points add no header of their own, but a header already present in the
		/// input still passes through unencrypted.
		/// </summary>
		public virtual byte[] Encrypt(byte[] data, int start = 0, int length = -1)
		{
			return _Encrypt(data, start, length);
		}
		
		public virtual byte[] Decrypt(byte[] data, int start = 0, int length = -1)
		{
			return _Decrypt(data, start, length);
		}
        
		public virtual byte[] Encrypt(ArraySegment<byte> data)
		{
			return _Encrypt(data);
		}
		
		public virtual byte[] Decrypt(ArraySegment<byte> data)
		{
			return _Decrypt(data);
		}
		
		/// <summary>
		/// Goes through the object path, so the result is Base64 text, and null or empty input
		/// returns null.
		/// </summary>
		public virtual string Encrypt(string data)
		{
			return Encrypt<string>(data);
		}
		
		/// <summary>
		/// Expects Base64 cipher text (or text in StringEncoding when Base64 decoding yields
		/// nothing) and returns the plaintext string.
		/// </summary>
		public virtual string Decrypt(string data)
		{
			return Decrypt<string>(data);
		}
		
		/// <summary>
		/// Any supported value is accepted, and the raw cipher bytes are returned.
		/// </summary>
		public virtual byte[] EncryptToBytes(object data)
		{
			return Encrypt<byte[]>(data);
		}
		
		/// <summary>
		/// Any supported value is accepted, and the cipher is returned as Base64 text.
		/// </summary>
		public virtual string EncryptToString(object data)
		{
			return Encrypt<string>(data);
		}
		
		/// <summary>
		/// Hook run when ExecuteEncrypt or ExecuteDecrypt throws, before the exception is rethrown;
		/// the base version does nothing.
		/// </summary>
		protected virtual void Reset()
		{
		}
		
		/// <summary>
		/// Null, DBNull and empty strings return null without encrypting. Any value other than a
		/// string or byte[] always gets a header, whatever MetaDataEnabled says. A string gets one
		/// only when MetaDataEnabled is set and the instance encoding differs, and byte[] never
		/// does. Example: a DateTime becomes a 12-byte header plus 8 tick bytes, and only the 8
		/// bytes are encrypted. On failure, RethrowExceptions picks between writing to Trace and
		/// rethrowing, or full instrumentation tracing and a null result.
		/// </summary>
		public virtual object Encrypt(object inputData, Type tpEncryptAs)
		{
			if (inputData == null) return null;
			if (inputData is DBNull) return null;
			if (inputData is string && ((string)inputData).IsNullOrEmpty()) return null;
			
			try {
				MetaData md = null;
				if (!( inputData is string ) && !( inputData is byte[] )) md = new MetaData();
				else if (inputData is string) {						// again we expect strings of different encodings
					// Only the encoding classes are compared, so two instances of the same
					// encoding class count as the default even if configured differently.
					if ( !this.StringEncoding.GetType().Equals(EncryptionImplementation.DefaultStringEncoding.GetType()) ) {
						if (this.MetaDataEnabled) md = new MetaData();
					}
				}
				ArraySegment<byte> inp = PrepareInputForEncryption(inputData, this.StringEncoding, md);
				if (md != null) {
					// The header goes in front of the payload here. _Encrypt then sees the marker
					// and keeps the header outside the encrypted part.
					inp = ArraySegmentAssistant.Combine(md.ToBytes().ToSegment(), inp).ToSegment();
				}
                byte[] enc = _Encrypt(inp);
				return PrepareEncryptionOutput(enc, tpEncryptAs);
			}
			catch(Exception ex)
			{
				if (EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(ex.ToString());
					throw;
				}
				else
				{
					ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Full);
					return null;
				}
			}
		}
		
		// We'll check for the MD in the beginning, if it's there - we'll replace and proceed
		public virtual object Decrypt(object encryptedData, Type tpBindTo)
		{
			if (encryptedData == null) return null;
			if (encryptedData is DBNull) return null;
			if (encryptedData is string && ((string)encryptedData).IsNullOrEmpty()) return null;
			
			MetaData md = null;
			ArraySegment<byte> inp = PrepareInputForDecryption(encryptedData, this.StringEncoding);
			try {
				ArraySegment<byte> dec_ = _Decrypt(inp).ToSegment();
				// The header in front of the plaintext is the one _Decrypt carried through.
				// Parsing it here gives PrepareDecryptionOutput the original type and encoding.
				ArraySegment<byte> dec = MetaData.ProcessIncomingData(dec_, out md);
				return PrepareDecryptionOutput(dec.FromSegment(true), tpBindTo, this.StringEncoding, md);
			}
			catch(Exception ex)
			{
				if (tpBindTo.Equals(typeof(byte[]))) return encryptedData;
				if (tpBindTo.Equals(typeof(string))) return encryptedData;
				if (md != null) {
					object defDta = ValueAssistant.GetDefaultValue(md.Type);
					inp = PrepareInputForEncryption(defDta, this.StringEncoding);
					return PrepareDecryptionOutput(inp.FromSegment(true), tpBindTo, this.StringEncoding, md);
				}
				if (EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(ex.ToString());
					throw;
				}
				else
				{
					ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Full);
					return null;
				}
			}
		}
		
		/// <summary>
		/// Typed wrapper; the target type also chooses between byte[] output and Base64 text.
		/// </summary>
		public virtual TEnc Encrypt<TEnc>(object data)
		{
			return (TEnc)Encrypt(data, typeof(TEnc));
		}
		
		/// <summary>
		/// Typed wrapper; TData is the type the decrypted value is converted to.
		/// </summary>
		public virtual TData Decrypt<TData>(object data)
		{
			return (TData)Decrypt(data, typeof(TData));
		}
		
		/// <summary>
		/// The method group resolves to the Encrypt(object, Type) overload that matches
		/// Operation2Type. Each element is encrypted independently to a Base64 string.
		/// </summary>
		public String[] Encrypt(string[] arrSrc)
		{
			return ExecuteOperationS2S(arrSrc, Encrypt);
		}

		/// <summary>
		/// Each element is decrypted independently to a string, in the same order and array length.
		/// </summary>
		public String[] Decrypt(string[] arrSrc)
		{
			return ExecuteOperationS2S(arrSrc, Decrypt);
		}
		
		/// <summary>
		/// Each entry is cast to string by the foreach in ExecuteOperation, and each result is
		/// added as an object.
		/// </summary>
		public ArrayList Encrypt(ArrayList arrSrc)
		{
			return ExecuteOperation(arrSrc, Encrypt);
		}

		/// <summary>
		/// Entries must be strings; each decrypted result is added in order.
		/// </summary>
		public ArrayList Decrypt(ArrayList arrSrc)
		{
			return ExecuteOperation(arrSrc, Decrypt);
		}
		
		public List<string> Encrypt(List<string> arrSrc)
		{
			return ExecuteOperationS2S(arrSrc, Encrypt);
		}

		public List<string> Decrypt(List<string> arrSrc)
		{
			return ExecuteOperationS2S(arrSrc, Decrypt);
		}
		
		/// <summary>
		/// Each array is encrypted with a byte[] target, so raw cipher bytes are returned and no
		/// Base64 step occurs.
		/// </summary>
		public List<byte[]> Encrypt(List<byte[]> arrSrc)
		{
			return ExecuteOperationB2B(arrSrc, Encrypt);
		}

		public List<byte[]> Decrypt(List<byte[]> arrSrc)
		{
			return ExecuteOperationB2B(arrSrc, Decrypt);
		}
		
		/// <summary>
		/// Strings are encrypted with a byte[] target, giving raw cipher bytes per element.
		/// </summary>
		public List<byte[]> EncryptToBytes(List<string> arrSrc)
		{
			return ExecuteOperationS2B(arrSrc, Encrypt);
		}
		
		/// <summary>
		/// Each string is read as Base64 (or as StringEncoding text when decoding yields nothing)
		/// and returned as the decrypted bytes.
		/// </summary>
		public List<byte[]> DecryptToBytes(List<string> arrSrc)
		{
			return ExecuteOperationS2B(arrSrc, Decrypt);
		}
		
		/// <summary>
		/// Byte arrays are encrypted with a string target, so each result is Base64 text.
		/// </summary>
		public List<string> EncryptToString(List<byte[]> arrSrc)
		{
			return ExecuteOperationB2S(arrSrc, Encrypt);
		}
		
		/// <summary>
		/// Each cipher array is decrypted and its plaintext returned as a string.
		/// </summary>
		public List<string> DecryptToString(List<byte[]> arrSrc)
		{
			return ExecuteOperationB2S(arrSrc, Decrypt);
		}
		
		/// <summary>
		/// Matches Encrypt(object, Type) and Decrypt(object, Type), so the same loops and row
		/// routines run in either direction.
		/// </summary>
		internal delegate object Operation2Type(object src, Type tpTarget);
		
		/// <summary>
		/// The result has the same length and order as the input, and a null element becomes null
		/// through the object path.
		/// </summary>
		private string[] ExecuteOperationS2S(string[] arrSrc, Operation2Type oper)
		{
			string[] d = new string[arrSrc.Length];
			for (int i = 0; i < arrSrc.Length; i++)
				d[i] = (string)oper(arrSrc[i], typeof(string));
			return d;
		}
				
		/// <summary>
		/// Every result, including null from empty or failed entries, is added, keeping positions
		/// aligned with the source.
		/// </summary>
		private ArrayList ExecuteOperation(ArrayList arrSrc, Operation2Type oper)
		{
			ArrayList dc = new ArrayList();
			foreach(string entry in arrSrc)
			{
				dc.Add(oper(entry, typeof(string)));
			}
			return dc;
		}
		
		private List<string> ExecuteOperationS2S(List<string> lstSrc, Operation2Type oper)
		{
			List<string> dc = new List<string>();
			foreach(string s in lstSrc)
			{
				dc.Add((string)oper(s, typeof(string)));
			}
			return dc;
		}
		
		private List<byte[]> ExecuteOperationB2B(List<byte[]> lstSrc, Operation2Type oper)
		{
			List<byte[]> dc = new List<byte[]>();
			foreach(byte[] s in lstSrc)
			{
				dc.Add((byte[])oper(s, typeof(byte[])));
			}
			return dc;
		}
		
		private List<byte[]> ExecuteOperationS2B(List<string> lstSrc, Operation2Type oper)
		{
			List<byte[]> dc = new List<byte[]>();
			foreach(string s in lstSrc)
			{
				dc.Add((byte[])oper(s, typeof(byte[])));
			}
			return dc;
		}
		
		private List<string> ExecuteOperationB2S(List<byte[]> lstSrc, Operation2Type oper)
		{
			List<string> dc = new List<string>();
			foreach(byte[] s in lstSrc)
			{
				dc.Add((string)oper(s, typeof(string)));
			}
			return dc;
		}
		
		#endregion
		
		
		#region Dispose

		public virtual void Dispose()
		{
		}
		
		#endregion
		
		#region New Class
		
		/// <summary>
		/// Both factories bind the delegate to the instance's virtual method, so overrides in
		/// derived classes are the ones invoked.
		/// </summary>
		internal class OperationSet {
			internal Operation2Type Oper2Type;
			
			public static OperationSet EncryptionImplementation(EncryptionImplementation impl) {
				OperationSet os = new OperationSet();
				os.Oper2Type = impl.Encrypt;
				return os;
			}
			
			public static OperationSet DecryptionImplementation(EncryptionImplementation impl) {
				OperationSet os = new OperationSet();
				os.Oper2Type = impl.Decrypt;
				return os;
			}
		}
		
		/// <summary>
		/// Created through PrepareEncryptRequest or PrepareDecryptRequest. A data object (table,
		/// rows or row) must be configured before columns, because column Configure throws
		/// otherwise. Execute checks SrcTable, then SrcRows, then SrcRow, so the first kind set is
		/// the one processed.
		/// </summary>
		public class DataRequest
		{
			private EncryptionImplementation m_Implementation;
			private OperationSet m_Os;
			
			public ProcessingOptions Options { get; private set; } = new ProcessingOptions();
			
			internal DataRequest(EncryptionImplementation impl, OperationSet os) {
				m_Implementation = impl;
				m_Os = os;
			}
			
			public DataTable SrcTable { get; set; }
			public DataTable DstTable { get; set; }
			public DataRow[] SrcRows { get; set; }
			public DataRow[] DstRows { get; set; }
			public DataRow SrcRow { get; set; }
			public DataRow DstRow { get; set; }
			
			/// <summary>
			/// Source and destination are the same table, so values are rewritten in place.
			/// </summary>
			public void Configure(DataTable dt)
			{
				SrcTable = DstTable = dt;
				Options.SameDataObject = true;
			}
			
			/// <summary>
			/// With a null destination, a new empty table with the source's name is made. Having no
			/// columns, it gets its key and data columns built during ExecuteOperation.
			/// </summary>
			public void Configure(DataTable dtSrc, DataTable dtDst)
			{
				SrcTable = dtSrc;
				DstTable = dtDst;
				if (DstTable == null) {
					DstTable = new DataTable();
					DstTable.TableName = SrcTable.TableName;
					Options.NewDestinationTable = true;
				};
			}
			
			/// <summary>
			/// Without a destination array, the source rows are overwritten in place.
			/// </summary>
			public void Configure(DataRow[] rowsSrc, DataRow[] rowsDst = null)
			{
				SrcRows = rowsSrc;
				DstRows = rowsDst ?? rowsSrc;
				if (rowsDst == null) Options.SameDataObject = true;
			}
			
			/// <summary>
			/// Without a destination row, the source row is overwritten in place.
			/// </summary>
			public void Configure(DataRow rowSrc, DataRow rowDst = null)
			{
				SrcRow = rowSrc;
				DstRow = rowDst ?? rowSrc;
				if (rowDst == null) Options.SameDataObject = true;
			}
			
			public bool IsDataObjectConfigured {
				get {
					return (SrcTable != null || SrcRows != null || SrcRow != null);
				}
			}

			public string[] SrcColumns { get; set; }
			public string[] DstColumns { get; set; }
			
			/// <summary>
			/// The same names are used for source and destination, which on a shared data object
			/// means in-place conversion.
			/// </summary>
			public void Configure(List<string> srcColumns)
			{
				if (!this.IsDataObjectConfigured) throw new InvalidOperationException("Data objects must be configured prior column configuration");
				SrcColumns = DstColumns = srcColumns.ToArray();
				if (Options.SameDataObject) Options.InPlaceConversion = true;
			}
			
			/// <summary>
			/// On a shared data object, InPlaceConversion is set when any position has the same
			/// name in both lists, or when both lists are null.
			/// </summary>
			public void Configure(List<string> srcColumns, List<string> dstColumns)
			{
				if (!this.IsDataObjectConfigured) throw new InvalidOperationException("Data objects must be configured prior column configuration");
				SrcColumns = srcColumns != null ? srcColumns.ToArray() : null;
				DstColumns = dstColumns != null ? dstColumns.ToArray() : null;
				if (Options.SameDataObject) {
					if (SrcColumns != null && DstColumns != null) {
						for (int i = 0; i < SrcColumns.Length; i++) {
							if (SrcColumns[i] == DstColumns[i]) {
								Options.InPlaceConversion = true;
								break;
							}
						}
					}
					else if (SrcColumns == null && DstColumns == null) Options.InPlaceConversion = true;
				}
			}

			/// <summary>
			/// Reduces the columns to their names and applies the single-list rules.
			/// </summary>
			public void Configure(List<DataColumn> srcColumns)
			{
				if (!this.IsDataObjectConfigured) throw new InvalidOperationException("Data objects must be configured prior column configuration");
				List<string> cn = new List<string>();
				foreach (DataColumn dc in srcColumns) cn.Add(dc.ColumnName);
				this.Configure(cn);
			}
			
			/// <summary>
			/// Null lists stay null, so the table routine falls back to all non-key columns on that
			/// side.
			/// </summary>
			public void Configure(List<DataColumn> srcColumns, List<DataColumn> dstColumns)
			{
				if (!this.IsDataObjectConfigured) throw new InvalidOperationException("Data objects must be configured prior column configuration");
				List<string> cs = null; 
				if (srcColumns != null) {
					cs = new List<string>();
					foreach (DataColumn dc in srcColumns) cs.Add(dc.ColumnName);
				}
				List<string> cd = null;
				if (dstColumns != null) {
					cd = new List<string>();
					foreach (DataColumn dc in dstColumns) cd.Add(dc.ColumnName);
				}
				this.Configure(cs, cd);
			}
			
						
			public void Execute()
			{
				if (this.SrcTable != null) {
					m_Implementation.ExecuteOperation(this.SrcTable, this.SrcColumns, this.DstTable, this.DstColumns, this.Options, this.m_Os);
				}
				else if (this.SrcRows != null) {
					m_Implementation.ExecuteOperation(this.SrcRows, this.SrcColumns, this.DstRows, this.DstColumns, this.Options, this.m_Os);
				}
				else if (this.SrcRow != null) {
					m_Implementation.ExecuteOperation(this.SrcRow, this.SrcColumns, this.DstRow, this.DstColumns, true, this.Options, this.m_Os);
				}
			}
			
			/// <summary>
			/// SameDataObject, InPlaceConversion and NewDestinationTable are set only by Configure.
			/// The row-state flags are checked in the order PreserveRowState, SetRowStateAsNew,
			/// SetRowStateAsModified, SetRowStateAsUnmodified, and only the first one set takes
			/// effect.
			/// </summary>
			public class ProcessingOptions
			{
				public bool SameDataObject { get; internal set; }
				public bool InPlaceConversion { get; internal set; }
				public bool NewDestinationTable { get; internal set; }
				
				public bool AllowAddingDestinationColumns { get; set; }

				public bool SkipUnchangedRows { get; set; }
				
				public bool PreserveRowState { get; set; }
				public bool SetRowStateAsUnmodified { get; set; }
				public bool SetRowStateAsNew { get; set; }
				public bool SetRowStateAsModified { get; set; }
			}
		}
		
		public DataRequest PrepareEncryptRequest()
		{
			return new DataRequest(this, OperationSet.EncryptionImplementation(this));
		}
		
		public DataRequest PrepareDecryptRequest()
		{
			return new DataRequest(this, OperationSet.DecryptionImplementation(this));
		}
		
		/// <summary>
		/// A source with no rows returns at once, and one with no columns throws. Primary key
		/// columns are always left out of the processed set, so keys are copied, never encrypted. A
		/// separate destination with no columns is emptied of rows and then given copies of the
		/// source key and of each processed column. Example: source key Id with columns A and B
		/// into a new table gives Id, A and B, with A and B processed.
		/// </summary>
		private void ExecuteOperation(DataTable dtSrc, string[] arrSrcColumns, DataTable dtDst, string[] arrDstColumns, DataRequest.ProcessingOptions options, OperationSet os)
		{
			if (dtSrc.Rows.Count == 0) return;
			if (dtSrc.Columns.Count == 0) throw new ImplementationException("Source table has no columns", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
			
			DataColumn[] srcPrimaryKey = dtSrc.PrimaryKey;
			List<string> chSrcPK = new List<string>();
			if (srcPrimaryKey != null) {
				foreach (DataColumn dc in srcPrimaryKey) chSrcPK.Add(dc.ColumnName);
			}

			// correct source columns first
			List<string> c1 = new List<string>();
			if (arrSrcColumns.IsNullOrEmpty()) {
				foreach (DataColumn dc in dtSrc.Columns) {
					if (chSrcPK.Contains(dc.ColumnName)) continue;
					c1.Add(dc.ColumnName);
				}
			}
			else {
				foreach (string columnName in arrSrcColumns) {
					if (chSrcPK.Contains(columnName)) continue;
					if (!dtSrc.Columns.Contains(columnName)) throw new ImplementationException("One of requested source columns is missing in the source table", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
					DataColumn dc = dtSrc.Columns[columnName];
					c1.Add(dc.ColumnName);
				}				
			}
			arrSrcColumns = c1.ToArray();
			if (dtSrc.Equals(dtDst)) {
				// No updates required
			}
			else {
				if (dtDst.Columns.Count == 0) {
					if (dtDst.Rows.Count > 0) {
						// Rows are removed before columns are added, so destinationRowsAreMissing
						// below is true and fresh rows are created.
						for (;dtDst.Rows.Count > 0;) dtDst.Rows.RemoveAt(0);
					}
					if (dtSrc.PrimaryKey != null) {
						srcPrimaryKey = dtSrc.PrimaryKey;
						List<DataColumn> dstKey = new List<DataColumn>();
						foreach (DataColumn dc in srcPrimaryKey) {
							DataColumn dcNew = new DataColumn();
							dcNew.ColumnName = dc.ColumnName;
							dcNew.DataType = dc.DataType;
							dtDst.Columns.Add(dcNew);
							dstKey.Add(dcNew);
						}
						dtDst.PrimaryKey = dstKey.ToArray();
					}
					for (int i = 0; i < arrSrcColumns.Length; i++) {
						string csn = arrSrcColumns[i];
						string cdn = (arrDstColumns.IsNotEmpty()) && (arrDstColumns.Length > i) ? arrDstColumns[i] : csn;
						if (dtDst.Columns.Contains(cdn)) continue;
						DataColumn colSource = dtSrc.Columns[csn];
						DataColumn colNew = new DataColumn();
						colNew.ColumnName = cdn;
						colNew.DataType = colSource.DataType;
						dtDst.Columns.Add(colNew);
					}
					// Clearing the requested names makes the next step take every non-key column
					// just created.
					arrDstColumns = null;
				}
			}
			
			// correct destination columns now
			DataColumn[] dstPrimaryKey = dtDst.PrimaryKey;
			List<string> chDstPK = new List<string>();
			if (dstPrimaryKey != null) {
				foreach (DataColumn dc in dstPrimaryKey) chDstPK.Add(dc.ColumnName);
			}

			List<string> c2 = new List<string>();
			// With no names given, every non-key destination column is used. Named ones that are
			// missing are kept only when AllowAddingDestinationColumns is set and are created
			// further down.
			if (arrDstColumns.IsNullOrEmpty()) {
				foreach (DataColumn dc in dtDst.Columns) {
					if (chDstPK.Contains(dc.ColumnName)) continue;
					c2.Add(dc.ColumnName);
				}
			}
			else {
				foreach (string columnName in arrDstColumns) {
					if (chDstPK.Contains(columnName)) continue;
					if (!dtDst.Columns.Contains(columnName)) {
						if (options.AllowAddingDestinationColumns) {
							c2.Add(columnName);
							continue;
						}
						else
							throw new ImplementationException("One of requested destination columns is missing in the destination table", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
					}
					DataColumn dc = dtDst.Columns[columnName];
					c2.Add(dc.ColumnName);
				}				
			}
			arrDstColumns = c2.ToArray();
			
			bool columnsAreMatching = true;
			// Column counts must match. When the destination already has rows, its row count must
			// also equal the source's, because rows are paired by index.
			if (arrSrcColumns.Length != arrDstColumns.Length) {
				columnsAreMatching = false;
			}
			bool destinationRowsAreMissing = (dtDst.Rows.Count == 0);
			if (columnsAreMatching && !destinationRowsAreMissing) {
				columnsAreMatching = dtSrc.Rows.Count == dtDst.Rows.Count;
			}
			
			if (!columnsAreMatching) throw new ImplementationException("The source and destination tables and/or requested columns are not matching each other", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
			
			// Missing destination columns take the source column's DataType, by position, before
			// any row is written.
			if (options.AllowAddingDestinationColumns) {
				for (int i = 0; i < arrSrcColumns.Length; i++) {
					string cdn = arrDstColumns[i];
					if (dtDst.Columns.Contains(cdn)) continue;
					string csn = arrSrcColumns[i];
					DataColumn colSource = dtSrc.Columns[csn];
					DataColumn colNew = new DataColumn();
					colNew.ColumnName = cdn;
					colNew.DataType = colSource.DataType;
					dtDst.Columns.Add(colNew);
				}
			}
			
			for (int i = 0; i < dtSrc.Rows.Count; i++) {
				DataRow srcRow = dtSrc.Rows[i];
				DataRow dstRow = null;
				// New rows copy key values position by position, up to the shorter of the two
				// keys.
				if (destinationRowsAreMissing) {
					dstRow = dtDst.NewRow();
					if (dstPrimaryKey != null && srcPrimaryKey != null) {
						for (int j = 0; (j < srcPrimaryKey.Length) && (j < dstPrimaryKey.Length); j++) {
							dstRow[dstPrimaryKey[j]] = srcRow[srcPrimaryKey[j]];
						}
					}
					dtDst.Rows.Add(dstRow);
				}
				else {
					dstRow = dtDst.Rows[i];
				}
				// Validation is skipped because the column names were already resolved against
				// both tables.
				ExecuteOperation(srcRow, arrSrcColumns, dstRow, arrDstColumns, false, options, os);
			}
		}
		
		/// <summary>
		/// Rows are paired by index, and each pair is checked for column existence.
		/// </summary>
		private void ExecuteOperation(DataRow[] drsSrc, string[] arrSrcColumns, DataRow[] drsDst, string[] arrDstColumns, DataRequest.ProcessingOptions options, OperationSet os)
		{
			if (drsSrc.Length != drsDst.Length) throw new ImplementationException("Number of source and destination rows is different", "in method EVRIVIK.IO.Crypt.Encryption.Decrypt");
			for (int i = 0; i < drsSrc.Length; i++) {
				DataRow srcRow = drsSrc[i];
				DataRow dstRow = drsDst[i];
				ExecuteOperation(srcRow, arrSrcColumns, dstRow, arrDstColumns, true, options, os);
			}
		}
		
		/// <summary>
		/// The row state is taken from the source row before any write. SkipUnchangedRows therefore
		/// returns for Unchanged source rows, and PreserveRowState restores only that state. A null
		/// source value, or a null result from the operation, is written as DBNull. The operation
		/// targets the destination column's DataType, so a string column receives Base64 text.
		/// </summary>
		private void ExecuteOperation(DataRow drSrc, string[] arrSrcColumns, DataRow drDst, string[] arrDstColumns, bool validationRequired, DataRequest.ProcessingOptions options, OperationSet os)
		{
			DataRowState dstRowState = drSrc.RowState;
			if (options.SkipUnchangedRows) {
				if (dstRowState == DataRowState.Unchanged) return;
			}
			if (arrSrcColumns.Length == 0) return;
			if (arrSrcColumns.Length != arrDstColumns.Length) {
				throw new ImplementationException("Number of source and destination columns is different", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
			}
			for (int i = 0; i < arrSrcColumns.Length; i++) {
				string sourceColumn = arrSrcColumns[i];
				string destinationColumn = arrDstColumns[i];
				if (validationRequired) {
					if (!drSrc.Table.Columns.Contains(sourceColumn)) throw new ImplementationException("Requested source column does not exist in source row", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
					if (!drDst.Table.Columns.Contains(destinationColumn)) throw new ImplementationException("Requested destination column does not exist in destination row", "in method EVRIVIK.IO.Crypt.Encryption.ExecuteOperation");
				}
				DataColumn sColumn = drSrc.Table.Columns[sourceColumn];
				DataColumn dColumn = drDst.Table.Columns[destinationColumn];
				if (drSrc.IsNull(sColumn)) {
					drDst[destinationColumn] = DBNull.Value;
				}
				else {
					object s = drSrc[sourceColumn];
					object d = os.Oper2Type(s, dColumn.DataType);
					if (d == null) drDst[destinationColumn] = DBNull.Value;
					else drDst[destinationColumn] = d;
				}
				// The row-state rule runs after each column write, so the final state reflects the
				// last column processed.
				if (options.PreserveRowState) {
					if (dstRowState == DataRowState.Unchanged) drDst.AcceptChanges();
				}
				else if (options.SetRowStateAsNew) {
					drDst.SetAdded();
				}
				else if (options.SetRowStateAsModified) {
					drDst.SetModified();
				}
				else if (options.SetRowStateAsUnmodified) {
					drDst.AcceptChanges();
				}
			}
		}
		
		/// <summary>
		/// ExcludedProps is checked before IncludedProps, and a null list applies no filter. Fields
		/// are processed only when IncludeFields is set. With OnlyPublic false, non-public instance
		/// members are included as well.
		/// </summary>
		public class ObjectEncryptionOptions
		{
			public List<string> IncludedProps { get; set; }
			public List<string> ExcludedProps { get; set; }
			
			public bool IncludeFields { get; set; }
			public bool OnlyPublic { get; set; } = true;
		}
		
		/// <summary>
		/// Encrypts the selected members of obj in place; null options use the defaults.
		/// </summary>
		public void Encrypt(object obj, ObjectEncryptionOptions options = null)
		{
			options = options ?? new ObjectEncryptionOptions();
			_EncryptionOperation(obj, options, OperationSet.EncryptionImplementation(this));
		}
		
		public void Encrypt(object obj, List<string> includeProps, List<string> excludeProps)
		{
			Encrypt(obj, new ObjectEncryptionOptions() { IncludedProps = includeProps, ExcludedProps = excludeProps} );
		}

		/// <summary>
		/// Decrypts the selected members of obj in place with the same selection rules.
		/// </summary>
		public void Decrypt(object obj, ObjectEncryptionOptions options = null)
		{
			options = options ?? new ObjectEncryptionOptions();
			_EncryptionOperation(obj, options, OperationSet.DecryptionImplementation( this));
		}
		
		public void Decrypt(object obj, List<string> includeProps, List<string> excludeProps)
		{
			Decrypt(obj, new ObjectEncryptionOptions() { IncludedProps = includeProps, ExcludedProps = excludeProps} );
		}
		
		/// <summary>
		/// Only readable and writable string or byte[] properties, and string or byte[] fields when
		/// requested, are processed. Each is converted to its own type, so strings become Base64
		/// cipher text and byte arrays stay arrays. Null members are skipped, and an empty string
		/// is set to null because the object path returns null for it. An exception on one member
		/// leaves that member unchanged and processing continues.
		/// </summary>
		private void _EncryptionOperation(object obj, ObjectEncryptionOptions options, OperationSet operation)
		{
			if (obj == null) return;
			List<PropertyInfo> ls = new List<PropertyInfo>();
			List<FieldInfo> lf = new List<FieldInfo>();
			Type t = obj.GetType();
			PropertyInfo[] props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | (options.OnlyPublic ? BindingFlags.Default : BindingFlags.NonPublic));
			foreach (PropertyInfo prop in props) {
				if ((prop.PropertyType.Equals(typeof(string)) || 
				    prop.PropertyType.Equals(typeof(byte[]))) && 
				    (prop.CanRead && prop.CanWrite)) {
					if (options.ExcludedProps != null && prop.Name.In(options.ExcludedProps)) continue;
					if (options.IncludedProps != null && prop.Name.NotIn(options.IncludedProps)) continue;
					ls.Add(prop);
				}
			}
			if (options.IncludeFields) {
				FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance | (options.OnlyPublic ? BindingFlags.Default : BindingFlags.NonPublic));
				foreach (FieldInfo field in fields) {
					if (field.FieldType.Equals(typeof(string)) ||
					    field.FieldType.Equals(typeof(byte[]))) {
						if (options.ExcludedProps != null && field.Name.In(options.ExcludedProps)) continue;
						if (options.IncludedProps != null && field.Name.NotIn(options.IncludedProps)) continue;
						lf.Add(field);
					}
				}
			}
			foreach (PropertyInfo prop in ls) {
				object v1 = prop.GetValue(obj, null);
				if (v1 != null) {
					try {
						v1 = operation.Oper2Type(v1, prop.PropertyType);
						prop.SetValue(obj, v1, null);
					}
					catch {}
				}
			}
			foreach (FieldInfo field in lf) {
				object v1 = field.GetValue(obj);
				if (v1 != null) {
					try {
						v1 = operation.Oper2Type(v1, field.FieldType);
						field.SetValue(obj, v1);
					}
					catch {}
				}
			}
		}
		
		/// <summary>
		/// Shared instance taken from Symmetric.NOP.
		/// </summary>
		public static readonly EncryptionImplementation NOP = Symmetric.NOP;
		
		#endregion
		
		/// <summary>
		/// Only derived classes can construct an instance.
		/// </summary>
		protected EncryptionImplementation()
		{
		}
		
		/// <summary>
		/// Thrown by the DataTable and DataRow routines when columns or rows do not line up. The
		/// protected constructor supports deserialization, and the others forward to
		/// InstrumentedException.
		/// </summary>
		[Serializable]
		public class ImplementationException: InstrumentedException
		{
#region Implementation of ISerializable interface
			
			protected ImplementationException(SerializationInfo si, StreamingContext sc) : base(si, sc)
			{}
			
#endregion
#region Overloads
			
			public ImplementationException(string message) : base(message)
			{}

			public ImplementationException(string message, string additionalDetails) : base(message, additionalDetails)
			{}

			public ImplementationException(string message, Exception inner) : base(message, inner)
			{}

			public ImplementationException(string message, string additionalDetails, Exception inner) : base(message, additionalDetails, inner)
			{}

#endregion
		}
	}
}
