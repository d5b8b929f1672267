/*
 * Translates between CLR types and OleDbType through two lookup tables built once in the static
 * constructor. The tables are independent rather than inverses: OleDb-to-CLR covers every listed
 * OleDbType, while CLR-to-OleDb covers only ten common types. Lookups that miss fall back instead
 * of throwing, to Variant in one direction and Object in the other.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// Suitable for MS SQL Server, may not be suitable for other databases.
	/// </summary>
	public class OleDbDataPersistenceAssistant
	{
		#region System.Type Conversion
		/// <summary>
		/// Only ten CLR types are keys here; any other type, such as float or byte, is resolved by
		/// the fallback in SystemType2DbType.
		/// </summary>
		static Dictionary<Type, OleDbType> s_mapSystem2OleDb;
		/// <summary>
		/// Several OleDb types share a CLR type here, for example BSTR, Char, VarChar and WChar all
		/// give string.
		/// </summary>
		static Dictionary<OleDbType, Type> s_mapOleDb2System;
		/// <summary>
		/// Refer to msdn for default parameter object build (e.g. OleDbParameter).
		/// </summary>
		static OleDbDataPersistenceAssistant()
		{
			// Dictionary.Add throws on a repeated key, so each OleDbType may appear only once; a
			// duplicate would make the static constructor fail on first use of the class.
			s_mapOleDb2System = new Dictionary<OleDbType,Type>();

			s_mapOleDb2System.Add(OleDbType.BigInt, typeof(Int64));
			s_mapOleDb2System.Add(OleDbType.Binary, typeof(byte[]));
			s_mapOleDb2System.Add(OleDbType.Boolean, typeof(Boolean));
			s_mapOleDb2System.Add(OleDbType.BSTR, typeof(string));
			s_mapOleDb2System.Add(OleDbType.Char, typeof(string));
			s_mapOleDb2System.Add(OleDbType.Currency, typeof(decimal));
			s_mapOleDb2System.Add(OleDbType.Date, typeof(DateTime));
			s_mapOleDb2System.Add(OleDbType.DBDate, typeof(DateTime));
			s_mapOleDb2System.Add(OleDbType.DBTime, typeof(TimeSpan));
			s_mapOleDb2System.Add(OleDbType.DBTimeStamp, typeof(DateTime));
			s_mapOleDb2System.Add(OleDbType.Decimal, typeof(decimal));
			s_mapOleDb2System.Add(OleDbType.Double, typeof(Double));
			// Empty maps to DBNull and Error to Exception, so callers can receive non-value types
			// from DbType2SystemType.
			s_mapOleDb2System.Add(OleDbType.Empty, typeof(DBNull));
			s_mapOleDb2System.Add(OleDbType.Error, typeof(Exception));
			s_mapOleDb2System.Add(OleDbType.Filetime, typeof(DateTime));
			s_mapOleDb2System.Add(OleDbType.Guid, typeof(Guid));
			s_mapOleDb2System.Add(OleDbType.IDispatch, typeof(Object));
			s_mapOleDb2System.Add(OleDbType.Integer, typeof(Int32));
			s_mapOleDb2System.Add(OleDbType.IUnknown, typeof(Object));
			s_mapOleDb2System.Add(OleDbType.LongVarBinary, typeof(byte[]));
			s_mapOleDb2System.Add(OleDbType.LongVarChar, typeof(string));
			s_mapOleDb2System.Add(OleDbType.LongVarWChar, typeof(string));
			s_mapOleDb2System.Add(OleDbType.Numeric, typeof(decimal));
			s_mapOleDb2System.Add(OleDbType.PropVariant, typeof(Object));
			s_mapOleDb2System.Add(OleDbType.Single, typeof(float));
			s_mapOleDb2System.Add(OleDbType.SmallInt, typeof(Int16));
			s_mapOleDb2System.Add(OleDbType.TinyInt, typeof(SByte));
			s_mapOleDb2System.Add(OleDbType.UnsignedBigInt, typeof(UInt64));
			s_mapOleDb2System.Add(OleDbType.UnsignedInt, typeof(UInt32));
			s_mapOleDb2System.Add(OleDbType.UnsignedSmallInt, typeof(UInt16));
			s_mapOleDb2System.Add(OleDbType.UnsignedTinyInt, typeof(Byte));
			s_mapOleDb2System.Add(OleDbType.VarBinary, typeof(byte[]));
			s_mapOleDb2System.Add(OleDbType.VarChar, typeof(string));
			s_mapOleDb2System.Add(OleDbType.Variant, typeof(Object));
			s_mapOleDb2System.Add(OleDbType.VarNumeric, typeof(decimal));
			s_mapOleDb2System.Add(OleDbType.VarWChar, typeof(string));
			s_mapOleDb2System.Add(OleDbType.WChar, typeof(string));

			// Built separately, so a round trip need not return the start value: OleDbType.Char
			// gives string, and string gives back VarChar, not Char.
			s_mapSystem2OleDb = new Dictionary<Type, OleDbType>();
			s_mapSystem2OleDb.Add(typeof(bool), OleDbType.Boolean);
			s_mapSystem2OleDb.Add(typeof(short), OleDbType.SmallInt);
			s_mapSystem2OleDb.Add(typeof(int), OleDbType.Integer);
			s_mapSystem2OleDb.Add(typeof(long), OleDbType.BigInt);
			s_mapSystem2OleDb.Add(typeof(double), OleDbType.Double);
			s_mapSystem2OleDb.Add(typeof(decimal), OleDbType.Decimal);
			// Strings go to VarChar, not VarWChar, and DateTime goes to DBTimeStamp.
			s_mapSystem2OleDb.Add(typeof(string), OleDbType.VarChar);
			s_mapSystem2OleDb.Add(typeof(DateTime), OleDbType.DBTimeStamp);
			s_mapSystem2OleDb.Add(typeof(byte[]), OleDbType.VarBinary);
			s_mapSystem2OleDb.Add(typeof(Guid), OleDbType.Guid);
		}
		/// <summary>
		/// Convert System.Type object to OleDbType defined in System.Data.OleDb.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static OleDbType SystemType2DbType(Type type)
		{
			// A missing key, and a null type, both land in the catch, so, for example,
			// typeof(float) yields Variant even though Single maps to float in the other table.
			try { return s_mapSystem2OleDb[type]; }
			catch { return OleDbType.Variant; }
		}
		/// <summary>
		/// Convert OleDbType defined in System.Data.OleDb to System.Type object.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static Type DbType2SystemType(OleDbType type)
		{
			// An OleDbType value missing from the table, for example one cast from an out-of-range
			// integer, yields typeof(Object).
			try { return s_mapOleDb2System[type]; }
			catch { return typeof(Object); }
		}
		#endregion
	}
}
