using System;
using System.Collections;
using System.Data;
using EVRIVIK.DataAccess;
using EVRIVIK.Instrumentation;
using EVRIVIK.IO;
using EVRIVIK.Common;


namespace EVRIVIK.Security.Crypt
{
	/// <summary>
	/// An abstract class for any encryption implementation.
	/// </summary>
	public abstract class EncryptionImplementation
	{
		/// <summary>
		/// Applies only to Encrypt(string). When true, a failure is traced and thrown; when false,
		/// it is traced and the plain input is returned. Decrypt(string) does not read it.
		/// </summary>
		public static bool RethrowExceptions = true;

		/// <summary>
		/// Static, so it holds for the whole process. SetUseMachineKeySet sets it together with the
		/// key service.
		/// </summary>
		public static bool UseMachineKeySet = false;

		[Serializable()]
		public class ImplementationException : InstrumentedException
		{
			/// <summary>
			/// Needed so a [Serializable] exception can be rebuilt from serialized data.
			/// </summary>
			protected ImplementationException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc)
				: base(si, sc)
			{
			}

			public ImplementationException(string message)
				: base(message)
			{
			}

			public ImplementationException(string message, string additionalDetails)
				: base(message, additionalDetails)
			{
			}

			public ImplementationException(string message, Exception inner)
				: base(message, inner)
			{
			}

			public ImplementationException(string message, string additionalDetails, Exception inner)
				: base(message, additionalDetails, inner)
			{
			}
		}

		/// <summary>
		/// Affects every instance at once. Nothing in this class sets the flag back to false.
		/// </summary>
		public static void SetUseMachineKeySet() {
			Asymmetric.KeyService.UseMachineKeySet();
			EncryptionImplementation.UseMachineKeySet = true;
		}

		/// <summary>
		/// Encrypts/decrypts a string and returns the encrypted/decrypted
		/// string. The String is converted to UTF8 bytes.
		/// </summary>
		/// <param name="data">The string to encrypt/decrypt.</param>
		/// <returns>The encrypted/decrypted string.</returns>
		public virtual string Encrypt(string data)
		{
			// Null and empty strings are returned as given. Null maps to null, and empty stays
			// empty instead of becoming ciphertext.
			if (string.IsNullOrEmpty(data)) {
				return data;
			}

			try
			{
				// Text becomes bytes, the bytes go through the subclass transform, and the result
				// becomes Base64 text. Decrypt(string) runs the same steps in reverse order.
				byte[] bRetVal = TextIO.BytesFromString(data);
				bRetVal = this.Encrypt(bRetVal);
				return Base64.BufferToString(bRetVal);
			}
			catch (Exception x)
			{
				if (EncryptionImplementation.RethrowExceptions)
				{
					System.Diagnostics.Trace.WriteLine(x.ToString());
					throw x;
				}
				else
				{
					ExceptionInstrumentation.Trace(x, ExceptionInstrumentation.TraceDetails.ClassBeginEndMessages);
					// With rethrow off, the plain input comes back in place of ciphertext.
					return data;
				}
			}
		}
		/// <summary>
		/// Subclasses supply the byte transform. The string, array, list, DataRow and DataTable
		/// overloads all reach it through Encrypt(string).
		/// </summary>
		public abstract byte[] Encrypt(byte[] data);

		public virtual string Decrypt(string data)
		{
			if (string.IsNullOrEmpty(data))
			{
				return data;
			}

			try
			{
				// Any failure here returns the input unchanged, including text that is not valid
				// Base64 or that the subclass cannot decrypt. Values that were never encrypted
				// therefore pass through as they are.
				byte[] bData = Base64.StringToBuffer(data);
				bData = this.Decrypt(bData);
				return TextIO.StringFromBytes(bData);
			}
			catch (Exception)
			{
				return data;
			}
		}
		/// <summary>
		/// Subclasses supply the byte transform for every Decrypt overload, reached through
		/// Decrypt(string).
		/// </summary>
		public abstract byte[] Decrypt(byte[] data);


		/// <summary>
		/// The string overloads bind to this delegate. Because they are virtual, a subclass
		/// override of Encrypt(string) or Decrypt(string) is the one called.
		/// </summary>
		private delegate string Operation(string strSrc);

		public string[] Encrypt(string[] arrSrc)
		{
			return ExecuteOperation(arrSrc, new Operation(this.Encrypt));
		}

		public string[] Decrypt(string[] arrSrc)
		{
			return ExecuteOperation(arrSrc, new Operation(this.Decrypt));
		}

		public ArrayList Encrypt(ArrayList arrSrc)
		{
			return ExecuteOperation(arrSrc, new Operation(this.Encrypt));
		}

		public ArrayList Decrypt(ArrayList arrSrc)
		{
			return ExecuteOperation(arrSrc, new Operation(this.Decrypt));
		}

		private string[] ExecuteOperation(string[] arrSrc, Operation oper)
		{
			// Returns a new array of the same length and leaves the input array unmodified. Null
			// elements stay null.
			string[] arrRetVal = new string[arrSrc.Length];

			for (int i = 0; i < arrSrc.Length; i++)
			{
				arrRetVal[i] = oper(arrSrc[i]);
			}

			return arrRetVal;
		}

		private ArrayList ExecuteOperation(ArrayList arrSrc, Operation oper)
		{
			// Returns a new list in the same order and leaves the input list unmodified.
			ArrayList retVal = new ArrayList();
			// Every element must be a string or null. Anything else throws InvalidCastException in
			// the foreach cast.
			foreach (String ss in arrSrc)
			{
				retVal.Add(oper(ss));
			}

			return retVal;
		}

		#region DataRow
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="dr">The DataRow to encrypt/decrypt</param>
		/// <param name="arrColumns">The list of columns to encrypt/decrypt</param>
		public void Encrypt(DataRow dr, ArrayList arrColumns)
		{
			// Same row and same column list on both sides, so the listed values are overwritten in
			// place.
			Encrypt(dr, arrColumns, dr, arrColumns);
		}
		/// <summary>
		/// Uses the string[] argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="dr">The DataRow to encrypt/decrypt</param>
		/// <param name="arrColumns">The list of columns to encrypt/decrypt</param>
		public void Encrypt(DataRow dr, string[] arrColumns)
		{
			Encrypt(dr, arrColumns, dr, arrColumns);
		}

		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataRow drSrc, DataRow drDst, ArrayList arrColumns)
		{
			// drDst must already exist. The same names are read from drSrc and written to drDst,
			// and no row is created or added.
			Encrypt(drSrc, arrColumns, drDst, arrColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataRow drSrc, DataRow drDst, string[] arrColumns)
		{
			Encrypt(drSrc, arrColumns, drDst, arrColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow drSrc, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			// Works on one row in place, reading arrSrcColumns and writing arrDstColumns, paired
			// by position.
			Encrypt(drSrc, arrSrcColumns, drSrc, arrDstColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow drSrc, string[] arrSrcColumns, string[] arrDstColumns)
		{
			Encrypt(drSrc, arrSrcColumns, drSrc, arrDstColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source table's row to operate on.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination table's row to store the results in.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow drSrc, ArrayList arrSrcColumns, DataRow drDst, ArrayList arrDstColumns)
		{
			// ToArray gives object[], and each element is turned into a column name with ToString.
			ExecuteOperation(drSrc, arrSrcColumns.ToArray(), drDst, arrDstColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source table's row to operate on.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination table's row to store the results in.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow drSrc, string[] arrSrcColumns, DataRow drDst, string[] arrDstColumns)
		{
			ExecuteOperation(drSrc, arrSrcColumns, drDst, arrDstColumns, new Operation(this.Encrypt));
		}
		#endregion DataRow

		#region DataRow[]
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The array of DataRows to process.</param>
		/// <param name="arrColumns"></param>
		public void Encrypt(DataRow[] drs, ArrayList arrColumns)
		{
			// Transforms every row of the array in place.
			ExecuteOperation(drs, arrColumns.ToArray(), drs, arrColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Uses the string[] argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The array of DataRows to process.</param>
		/// <param name="arrColumns"></param>
		public void Encrypt(DataRow[] drs, string[] arrColumns)
		{
			ExecuteOperation(drs, arrColumns, drs, arrColumns, new Operation(this.Encrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drsSrc">The source DataRow.</param>
		/// <param name="drsDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataRow[] drsSrc, DataRow[] drsDst, ArrayList arrColumns)
		{
			// drsSrc and drsDst pair by index and must have the same length. No rows are created.
			ExecuteOperation(drsSrc, arrColumns.ToArray(), drsDst, arrColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="drsDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataRow[] drsSrc, DataRow[] drsDst, string[] arrColumns)
		{
			ExecuteOperation(drsSrc, arrColumns, drsDst, arrColumns, new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drsSrc">The array of source DataRows.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow[] drsSrc, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			// Transforms each row in place, reading one column list and writing the other.
			ExecuteOperation(drsSrc, arrSrcColumns.ToArray(), drsSrc, arrDstColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow[] drsSrc, string[] arrSrcColumns, string[] arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns, drsSrc, arrDstColumns, new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow[] drsSrc, ArrayList arrSrcColumns, DataRow[] drsDst, ArrayList arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns.ToArray(), drsDst, arrDstColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataRow[] drsSrc, string[] arrSrcColumns, DataRow[] drsDst, string[] arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns, drsDst, arrDstColumns, new Operation(this.Encrypt));
		}
		#endregion DataRow

		#region DataTable
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrColumns"></param>
		public void Encrypt(DataTable dt, ArrayList arrColumns)
		{
			// Transforms the listed columns of the whole table in place.
			ExecuteOperation(dt, arrColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Uses the string[] argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrColumns"></param>
		public void Encrypt(DataTable dt, string[] arrColumns)
		{
			ExecuteOperation(dt, arrColumns, new Operation(this.Encrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If dtSrc is passed as dtDst then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataTable objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataTable dt, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			// Works on one table in place; the two lists must have the same length.
			ExecuteOperation(dt, arrSrcColumns.ToArray(), arrDstColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If dtSrc is passed as dtDst then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataTable objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataTable dt, string[] arrSrcColumns, string[] arrDstColumns)
		{
			ExecuteOperation(dt, arrSrcColumns, arrDstColumns, new Operation(this.Encrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// All columns in the source DataTable are operated on using the ALL the columns
		/// of DataTable (must be of the same data type as the source
		/// DataTable)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="dtDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataTable - the newly created DataTable that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataTable dtSrc, DataTable dtDst, ArrayList arrColumns)
		{
			// If dtDst has no columns, its schema is built from dtSrc and the rows are imported
			// before transforming. An existing dtDst must match the source row count unless it is
			// empty with a matching schema.
			ExecuteOperation(dtSrc, arrColumns.ToArray(), dtDst, arrColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// All columns in the source DataTable are operated on using the ALL the columns
		/// of DataTable (must be of the same data type as the source
		/// DataTable)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="dtDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataTable - the newly created DataTable that
		/// was created from the source table and added to it.</returns>
		public void Encrypt(DataTable dtSrc, DataTable dtDst, string[] arrColumns)
		{
			ExecuteOperation(dtSrc, arrColumns, dtDst, arrColumns, new Operation(this.Encrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataTable dtSrc, ArrayList arrSrcColumns, DataTable dtDst, ArrayList arrDstColumns)
		{
			// The same rules as the overload above, but with separate source and destination
			// column lists paired by position.
			ExecuteOperation(dtSrc, arrSrcColumns.ToArray(), dtDst, arrDstColumns.ToArray(), new Operation(this.Encrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Encrypt(DataTable dtSrc, string[] arrSrcColumns, DataTable dtDst, string[] arrDstColumns)
		{
			ExecuteOperation(dtSrc, arrSrcColumns, dtDst, arrDstColumns, new Operation(this.Encrypt));
		}
		#endregion DataTable


		#region Decrypt DataRow
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataRow dr, ArrayList arrColumns)
		{
			// Mirror of Encrypt(DataRow, ArrayList): the listed values are decrypted in place.
			Decrypt(dr, arrColumns, dr, arrColumns);
		}
		/// <summary>
		/// Uses the string[] argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataRow dr, string[] arrColumns)
		{
			Decrypt(dr, arrColumns, dr, arrColumns);
		}

		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="drDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataRow drSrc, DataRow drDst, ArrayList arrColumns)
		{
			// drDst must already exist. Values are read from drSrc and written to drDst under the
			// same names.
			Decrypt(drSrc, arrColumns, drDst, arrColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source row are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="drDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataRow drSrc, DataRow drDst, string[] arrColumns)
		{
			Decrypt(drSrc, arrColumns, drDst, arrColumns);
		}

		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow drSrc, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			// One row in place, with the decrypted source columns written to the destination
			// columns by position.
			Decrypt(drSrc, arrSrcColumns, drSrc, arrDstColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow drSrc, string[] arrSrcColumns, string[] arrDstColumns)
		{
			Decrypt(drSrc, arrSrcColumns, drSrc, arrDstColumns);
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow drSrc, ArrayList arrSrcColumns, DataRow drDst, ArrayList arrDstColumns)
		{
			// Each value that fails to decrypt is written back unchanged, because Decrypt(string)
			// returns its input on error.
			ExecuteOperation(drSrc, arrSrcColumns.ToArray(), drDst, arrDstColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow drSrc, string[] arrSrcColumns, DataRow drDst, string[] arrDstColumns)
		{
			ExecuteOperation(drSrc, arrSrcColumns, drDst, arrDstColumns, new Operation(this.Decrypt));
		}
		#endregion Decrypt DataRow

		#region Decrypt DataRow[]
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataRow[] drs, ArrayList arrColumns)
		{
			// Decrypts every row of the array in place.
			ExecuteOperation(drs, arrColumns.ToArray(), drs, arrColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataRow[] drs, string[] arrColumns)
		{
			ExecuteOperation(drs, arrColumns, drs, arrColumns, new Operation(this.Decrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source drs are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drsSrc">The source DataRow.</param>
		/// <param name="drsDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataRow[] drsSrc, DataRow[] drsDst, ArrayList arrColumns)
		{
			// The arrays pair by index and must have the same length.
			ExecuteOperation(drsSrc, arrColumns.ToArray(), drsDst, arrColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// All columns in the source drs are operated on using the ALL the columns
		/// of destination DataRow (must be of the same data type as the source
		/// DataRow)
		/// </summary>
		/// <param name="drsSrc">The source DataRow.</param>
		/// <param name="drsDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataRow - the newly created DataRow that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataRow[] drsSrc, DataRow[] drsDst, string[] arrColumns)
		{
			ExecuteOperation(drsSrc, arrColumns, drsDst, arrColumns, new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drsSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow[] drsSrc, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns.ToArray(), drsSrc, arrDstColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the source
		/// DataRow's table, and is added to that table.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drsrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow[] drsSrc, string[] arrSrcColumns, string[] arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns, drsSrc, arrDstColumns, new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow[] drsSrc, ArrayList arrSrcColumns, DataRow[] drsDst, ArrayList arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns.ToArray(), drsDst, arrDstColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataRow and places the encrypted/decrypted
		/// result in a newly created destination DataRow.
		/// The destination DataRow is created using the destination DataRow
		/// and is added to that table.
		/// 
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataRow are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If the two DataRows from the same table then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataRow table objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataRow.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="drDst">The destination DataRow.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataRow[] drsSrc, string[] arrSrcColumns, DataRow[] drsDst, string[] arrDstColumns)
		{
			ExecuteOperation(drsSrc, arrSrcColumns, drsDst, arrDstColumns, new Operation(this.Decrypt));
		}
		#endregion Decrypt DataRow

		#region Decrypt DataTable
		/// <summary>
		/// Uses the ArrayList argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataTable dt, ArrayList arrColumns)
		{
			// Decrypts the listed columns of the whole table in place.
			ExecuteOperation(dt, arrColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Uses the string[] argument as a list of columns to
		/// use in the encryption/decryption.
		/// If the argument is the same as the first two arguments of
		/// the overloaded method then it will only encrypt/decrypt those
		/// columns in the first argument
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrColumns"></param>
		public void Decrypt(DataTable dt, string[] arrColumns)
		{
			ExecuteOperation(dt, arrColumns, new Operation(this.Decrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If dtSrc is passed as dtDst then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataTable objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataTable dt, ArrayList arrSrcColumns, ArrayList arrDstColumns)
		{
			ExecuteOperation(dt, arrSrcColumns.ToArray(), arrDstColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// 
		/// If dtSrc is passed as dtDst then the results are added
		/// to the same table as seperate rows.
		/// 
		/// Source and Destination DataTable objects MUST have the same
		/// VIEW (same number of columns and data types)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataTable dt, string[] arrSrcColumns, string[] arrDstColumns)
		{
			ExecuteOperation(dt, arrSrcColumns, arrDstColumns, new Operation(this.Decrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// All columns in the source DataTable are operated on using the ALL the columns
		/// of DataTable (must be of the same data type as the source
		/// DataTable)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="dtDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataTable - the newly created DataTable that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataTable dtSrc, DataTable dtDst, ArrayList arrColumns)
		{
			// May build dtDst's schema and import rows exactly as the Encrypt counterpart does.
			ExecuteOperation(dtSrc, arrColumns.ToArray(), dtDst, arrColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// All columns in the source DataTable are operated on using the ALL the columns
		/// of DataTable (must be of the same data type as the source
		/// DataTable)
		/// </summary>
		/// <param name="dtSrc">The source DataTable.</param>
		/// <param name="dtDst"></param>
		/// <param name="arrColumns"></param>
		/// <returns>DataTable - the newly created DataTable that
		/// was created from the source table and added to it.</returns>
		public void Decrypt(DataTable dtSrc, DataTable dtDst, string[] arrColumns)
		{
			ExecuteOperation(dtSrc, arrColumns, dtDst, arrColumns, new Operation(this.Decrypt));
		}

		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataTable dtSrc, ArrayList arrSrcColumns, DataTable dtDst, ArrayList arrDstColumns)
		{
			ExecuteOperation(dtSrc, arrSrcColumns.ToArray(), dtDst, arrDstColumns.ToArray(), new Operation(this.Decrypt));
		}
		/// <summary>
		/// Encrypt/decrypts the source DataTable and places the encrypted/decrypted
		/// result in a newly created destination DataTable.
		/// Only the named columns are operated on in the source (as specified by
		/// arrSrcColumns)
		/// The corresponding columns in the destination DataTable are operated
		/// on (as specified by arrDstColumns)
		/// </summary>
		/// <param name="drSrc">The source DataTable.</param>
		/// <param name="arrSrcColumns">The source table's columns to operate on.</param>
		/// <param name="arrDstColumns">The destination tables corresponding columns to use.</param>
		public void Decrypt(DataTable dtSrc, string[] arrSrcColumns, DataTable dtDst, string[] arrDstColumns)
		{
			ExecuteOperation(dtSrc, arrSrcColumns, dtDst, arrDstColumns, new Operation(this.Decrypt));
		}
		#endregion DataTable

		#region ExecuteOperation helper functions
		private void ExecuteOperation(DataTable dt, object[] arrColumns, Operation oper)
		{
			// Same table and same list on both sides, so the listed columns are transformed in
			// place in every row.
			ExecuteOperation(dt, arrColumns, dt, arrColumns, oper);
		}

		private void ExecuteOperation(DataTable dt, object[] arrSrcColumns, object[] arrDstColumns, Operation oper)
		{
			// One table, reading the source columns and writing the destination columns row by
			// row.
			ExecuteOperation(dt, arrSrcColumns, dt, arrDstColumns, oper);
		}

		private void ExecuteOperation(DataTable dtSrc, object[] arrSrcColumns, DataTable dtDst, object[] arrDstColumns, Operation oper)
		{
			// An empty source returns before any other check, so dtDst is left untouched, even
			// when it has no columns.
			if (dtSrc.Rows.Count == 0)
			{
				return;
			}
			// This is reached only when the source has rows.
			if (dtSrc.Columns.Count == 0)
			{
				throw new ImplementationException("Source table has no columns", "in method EVRIVIK.IO.Crypt.Asymmetric.ExecuteOperation");
			}

			// Stays true when both arguments are the same table. The work is then done in place,
			// and the row counts are always equal.
			bool adjusting = true;
			if (!dtSrc.Equals(dtDst))
			{
				if (dtDst.Columns.Count == 0)
				{
					// Rows of a column-less destination are removed so its count drops to zero.
					// The row check below then lets the missing rows be imported. Without this,
					// leftover rows would make the counts differ and throw.
					if (dtDst.Rows.Count > 0)
					{
						while (dtDst.Rows.Count > 0)
						{
							dtDst.Rows.RemoveAt(0);
						}
					}

					// build up the destination table
					foreach (DataColumn dc in dtSrc.Columns)
					{
						// Only the column name and data type are copied to the new column. No
						// other column settings are carried over.
						DataColumn c = new DataColumn();
						c.ColumnName = dc.ColumnName;
						c.DataType = dc.DataType;
						dtDst.Columns.Add(c);
					}
				}
				else if (dtSrc.Columns.Count != dtDst.Columns.Count)
				{
					// A different column count stops rows from being imported. A destination with
					// the same row count is still processed by column name.
					adjusting = false;
				}
				else
				{
					// the number of columns is the same
					// test out the name and datatypes of the columns
					for (int cc = 0; cc < dtSrc.Columns.Count; cc++)
					{
						DataColumn dcSrc = dtSrc.Columns[cc];
						DataColumn dcDst = dtDst.Columns[cc];
						// Columns are compared by position, name and full type name. Any mismatch
						// also stops rows from being imported.
						if (dcSrc.ColumnName != dcDst.ColumnName || dcSrc.DataType.FullName != dcDst.DataType.FullName)
						{
							// they aren't of the same name and type
							// abort auto regenining
							adjusting = false;
							break;
						}
					}
				}
			}

			if (dtSrc.Rows.Count != dtDst.Rows.Count)
			{
				// Differing row counts are allowed only when the schemas match (or were just
				// built) and the destination is empty; otherwise this throws. For example, 3
				// source rows and an empty matching destination give 3 imported rows, while 3 rows
				// against 2 throws.
				if (!adjusting || dtDst.Rows.Count > 0)
				{
					throw new ImplementationException("Number of source and destination rows is different", "in method EVRIVIK.IO.Crypt.Asymmetric.ExecuteOperation");
				}
			}

			for (int rc = 0; rc < dtSrc.Rows.Count; rc++)
			{
				// A missing destination row is filled by importing the source row, so unlisted
				// columns keep the source values unchanged. The listed columns are then
				// overwritten by the operation.
				if (dtDst.Rows.Count - 1 < rc)
				{
					dtDst.ImportRow(dtSrc.Rows[rc]);
				}
				ExecuteOperation(dtSrc.Rows[rc], arrSrcColumns, dtDst.Rows[rc], arrDstColumns, oper);
			}
		}

		private void ExecuteOperation(DataRow[] drsSrc, object[] arrSrcColumns, DataRow[] drsDst, object[] arrDstColumns, Operation oper)
		{
			// Rows pair by index, and both arrays must be the same length. Passing the same array
			// twice transforms each row in place. Empty arrays do nothing.
			if (drsSrc.Length != drsDst.Length)
			{
				throw new ImplementationException("Number of source and destination rows is different", "in method EVRIVIK.IO.Crypt.Asymmetric.Decrypt");
			}

			for (int i = 0; i < drsSrc.Length; i++)
			{
				ExecuteOperation(drsSrc[i], arrSrcColumns, drsDst[i], arrDstColumns, oper);
			}
		}

		private void ExecuteOperation(DataRow drSrc, object[] arrSrcColumns, DataRow drDst, object[] arrDstColumns, Operation oper)
		{
			// Both lists must be the same length. This check runs before the empty test, so two
			// empty lists return without error.
			if (arrSrcColumns.Length != arrDstColumns.Length)
			{
				throw new ImplementationException("Number of source and destination columns is different", "in method EVRIVIK.IO.Crypt.Asymmetric.ExecuteOperation");
			}
			if (arrSrcColumns.Length == 0)
			{
				return;
			}

			// Assigning the rows converts them to DataRowAssistant wrappers for reading. Writes go
			// straight to the DataRow.
			DataRowAssistant drsrc = drSrc;
			DataRowAssistant drdst = drDst;
			// Columns pair by position. When source and destination are the same row, reads and
			// writes interleave. With source [A, B] and destination [B, A], B is first overwritten
			// with A's result. That result is then read back from B and transformed again into A.
			for (int c = 0; c < arrSrcColumns.Length; c++)
			{
                string columnSource = arrSrcColumns[c].ToString();
                string columnDestination = arrDstColumns[c].ToString();
                ValueAssistant columnValue = null;
                try
                {
                    // Only a missing source column is skipped. The exception is caught around this
                    // lookup alone.
                    columnValue = drsrc[columnSource];
                }
                catch (DataRowAssistant.DataRowAssistantException)
                {
                    // the column doesn't exist, ignore this column
                    continue;
                }
                ValueAssistant valueDst = drdst[columnDestination];

                // The checks run in this order. A null source value writes DBNull, and a blank one
                // is copied as text. Neither is passed to the operation; only other values are
                // transformed.
                if (columnValue.IsNull)
                {
                    drDst[columnDestination] = DBNull.Value;
                } else if (columnValue.IsBlank)
                {
                    drDst[columnDestination] = columnValue.TextValue;
                } else
                {
                    // The value goes in as text and the result is text. A non-string destination
                    // column depends on DataRow converting the string it is given.
                    drDst[columnDestination] = oper(columnValue.TextValue);
                }
			}
		}
		#endregion
	}
}
