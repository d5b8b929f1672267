using System;
using System.Collections.Generic;
using System.Data;

using EVRIVIK.Common;
using EVRIVIK.Security.Crypt;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// Does not rely on database container as it works independent on DAO.
	/// </summary>
	public class GenericDataPersistenceAssistant
	{
		#region System.Type Conversion
		static Dictionary<Type, DbType> s_mapTypeConversion;
		/// <summary>
		/// Refer to msdn for default SqlCeParameter, OleDbParameter, SqlDbType(for SqlParameter, int was supported), and OdbcType(ODBC).
		/// OleDb, Sqlce and Odbc match quite fine.
		/// </summary>
		static GenericDataPersistenceAssistant()
		{
			s_mapTypeConversion = new Dictionary<Type, DbType>();
			s_mapTypeConversion.Add(typeof(bool), DbType.Boolean);
			s_mapTypeConversion.Add(typeof(byte), DbType.Byte);
			s_mapTypeConversion.Add(typeof(short), DbType.Int16);
			s_mapTypeConversion.Add(typeof(int), DbType.Int32);
			s_mapTypeConversion.Add(typeof(long), DbType.Int64);
			s_mapTypeConversion.Add(typeof(double), DbType.Double);
			s_mapTypeConversion.Add(typeof(decimal), DbType.Decimal);
			s_mapTypeConversion.Add(typeof(string), DbType.String);
			s_mapTypeConversion.Add(typeof(char), DbType.String);
			s_mapTypeConversion.Add(typeof(DateTime), DbType.DateTime);
			s_mapTypeConversion.Add(typeof(TimeSpan), DbType.Time);
			s_mapTypeConversion.Add(typeof(byte[]), DbType.Binary);
			s_mapTypeConversion.Add(typeof(Guid), DbType.Guid);
		}
		/// <summary>
		/// Convert System.Type object to DbType defined in System.Data DBMS-independent.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static DbType SystemType2DbType(Type type)
		{
			try { return s_mapTypeConversion[type]; }
			catch { return DbType.String; }
		}

		/// <summary>
		/// OleDbParameter does not define quote character appropriate. 
		/// "Unicode characters must be prepended with the identifier N. Character strings are delimited by single quotation marks" (MSDN, Transact-SQL Reference, SQL Server 2000)
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static string QuoteCharacter(DbType type)
		{
			switch (type)
			{
				case DbType.AnsiString:
				case DbType.Date:
				case DbType.DateTime:
				case DbType.Guid:
				case DbType.String:
				case DbType.Time:
				case DbType.AnsiStringFixedLength:
				case DbType.StringFixedLength:
				case DbType.Xml:
				case DbType.DateTime2:
				case DbType.DateTimeOffset:
					return "'";
				default:
					return "";
			}
		}
		/// <summary>
		/// OleDbParameter does not define quote character appropriate.
		/// "Unicode characters must be prepended with the identifier N. Character strings are delimited by single quotation marks" (MSDN, Transact-SQL Reference, SQL Server 2000)
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static string QuoteCharacter(Type type)
		{
			return QuoteCharacter(SystemType2DbType(type));
		}
		#endregion
	}//public class GenericDataPersistenceAssistant
}
