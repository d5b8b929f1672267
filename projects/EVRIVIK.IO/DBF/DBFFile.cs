/*
 * Reads and writes dBASE-style tables: a 32-byte file header, 32-byte field descriptors ended by a
 * 0x0D byte, and fixed-width text records that each start with a deletion-flag byte, plus an
 * optional .dbt memo file made of 512-byte blocks. DBFFile holds the schema, meaning the header
 * and the ordered field list with lookups by name, and creates Reader, FullWriter or Appender
 * objects that all share that one schema instance. A Reader loads the header and fields into its
 * owner, then walks the records and raises a callback for each one it accepts. Writers hand out
 * blank records from BeginRecord, which the caller fills through the indexers and passes to
 * WriteRecord. Disposing a writer adds the end marker and rewrites the header with the record
 * count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;

using EVRIVIK.Common;
using static EVRIVIK.Reflection.EnumElement;

namespace EVRIVIK.IO.DBF
{
	public class DBFFile
	{
		/// <summary>
		/// Memo pointers stored in records are block numbers, so a memo's byte offset is its block
		/// times this size; block 3 starts at byte 1536.
		/// </summary>
		private const int MEMO_BLOCK_SIZE = 512;

		/// <summary>
		/// Start offset of each field within a record, built lazily by FieldPositions; null means
		/// it must be rebuilt.
		/// </summary>
		private List<short> m_FieldPositions;
		private FileHeader m_Header = new FileHeader();
		private List<FieldHeader> m_Fields = new List<FieldHeader>();
		/// <summary>
		/// Name lookups use the default case-sensitive string comparer. Adding a second field with
		/// the same name replaces the entry here and in m_FieldsMapping, while m_Fields keeps both,
		/// so name access then reaches the later field.
		/// </summary>
		private Dictionary<string, FieldHeader> m_FieldsLookup = new Dictionary<string, FieldHeader>();
		private Dictionary<string, int> m_FieldsMapping = new Dictionary<string, int>();

		public DBFFile()
		{
		}

		public FileHeader Header
		{
			get
			{
				return m_Header;
			}
		}

		public List<FieldHeader> Fields
		{
			get
			{
				return m_Fields;
			}
		}

		/// <summary>
		/// The mapped index is the field's position in m_Fields, which is also its column index in
		/// every Record.
		/// </summary>
		public void AddField(FieldHeader fh)
		{
			m_Fields.Add(fh);
			m_FieldsLookup[fh.FieldName] = fh;
			m_FieldsMapping[fh.FieldName] = m_Fields.Count - 1;
			// positions must be recomputed
			m_FieldPositions = null;
		}

		public FieldHeader GetField(int iField)
		{
			return m_Fields[iField];
		}

		/// <summary>
		/// Both name lookups throw KeyNotFoundException for an unknown name; check ContainsField
		/// first when the name may be absent.
		/// </summary>
		public FieldHeader GetField(string strFieldName)
		{
			return m_FieldsLookup[strFieldName];
		}

		public int GetFieldIndex(string strFieldName)
		{
			return m_FieldsMapping[strFieldName];
		}

		public bool ContainsField(string strFieldName)
		{
			return m_FieldsLookup.ContainsKey(strFieldName);
		}

		/// <summary>
		/// Run this after all fields are added and before writing. The NumberOfColumns setter also
		/// sets LengthOfHeader. Example: fields of length 10 and 8 give a record length of 19 (18
		/// plus the flag byte) and a header length of 2*32+33 = 97. A field count above 255 wraps
		/// in the byte cast.
		/// </summary>
		public void FinishHeader()
		{
			short recordLength = 0;
			Header.NumberOfColumns = (byte)Fields.Count;
			foreach (FieldHeader fh in Fields)
			{
				if (fh.DataType == DataType.Memo)
					Header.HasMemo = true;
				recordLength += fh.FieldLength;
			}
			// deleted flag
			recordLength++;
			Header.LengthOfRecord = recordLength;
		}

		/// <summary>
		/// Offsets start at 1 because byte 0 of every record is the deletion flag; lengths 10 and 8
		/// give positions 1 and 11. Only AddField clears the cache, so changing a FieldLength after
		/// first use leaves stale offsets.
		/// </summary>
		public List<short> FieldPositions
		{
			get
			{
				if (m_FieldPositions == null)
				{
					m_FieldPositions = new List<short>();
					short position = 1;
					foreach (FieldHeader fh in m_Fields)
					{
						m_FieldPositions.Add(position);
						position += fh.FieldLength;
					}
				}
				return m_FieldPositions;
			}
		}

		/// <summary>
		/// Opening happens at once: the file is opened, its header is read, and its field
		/// descriptors are appended to this instance's Fields. Use an instance with no fields yet,
		/// or the list will hold duplicates.
		/// </summary>
		public Reader PrepareRead(string strFileName)
		{
			return new Reader(this, strFileName);
		}

		public Reader PrepareRead(string strFileName, NewRecord onNewRecord, ProcessHeader onProcessHeader)
		{
			return new Reader(this, strFileName, onNewRecord, onProcessHeader);
		}

		/// <summary>
		/// Creates or overwrites the file and writes the header right away, so the schema must
		/// already be complete.
		/// </summary>
		public Writer PrepareFullWrite(string strFileName)
		{
			return new FullWriter(this, strFileName);
		}

		/// <summary>
		/// Reads the existing header and fields into this instance, then positions the writer so
		/// that new rows follow the last record.
		/// </summary>
		public Writer PrepareAppend(string strFileName)
		{
			return new Appender(this, strFileName);
		}

		#region Enumerations
		/// <summary>
		/// Receives each record that Read accepts, along with the caller's state object, which is
		/// passed through unchanged.
		/// </summary>
		public delegate void NewRecord(Record rec, object operationState);

		public delegate void ProcessHeader(FileHeader header);

		[DefaultValue(Version.dBASEIII)]
		public enum Version
		{
			dBASEIII = 0,
			dBASEIV,
			dBASEV
		}

		/// <summary>
		/// Each member's numeric value is the ASCII type letter stored in the field descriptor.
		/// Only the first six members carry the DefaultSize property that the FieldHeader.DataType
		/// setter reads.
		/// </summary>
		[DefaultValue(DataType.Character)]
		public enum DataType : byte
		{
			Undefined		= 0xFF,
			[Property("DefaultSize", "253")]
			Character		= 0x43, /* C */
			[Property("DefaultSize", "20")]
			Number			= 0x4E, /* N */
			[Property("DefaultSize", "1")]
			Logical			= 0x4C, /* L */
			[Property("DefaultSize", "8")]
			Date			= 0x44, /* D */
			[Property("DefaultSize", "10")]
			Memo			= 0x4D, /* M */
			[Property("DefaultSize", "20")]
			Floating		= 0x46, /* F */
			Binary          = 0x42, /* B */
			General			= 0x47, /* G */
			Picture			= 0x50, /* P */
			Currency		= 0x59, /* Y */
			DateTime		= 0x54, /* T */
			Integer			= 0x49, /* I */
			VariField		= 0x56, /* V */
			Timestamp		= 0x40, /* @ */
			Double			= 0x4F, /* O */
			Autoincrement	= 0x2B  /* + */
		}

		[DefaultValue(CodePage.DOSUSA)]
		public enum CodePage : byte
		{
			DOSUSA			= 0x01,	// MS-DOS  Code page 437
			DOSMultiLingual	= 0x02,	// MS-DOS  Code page 850
			EEMSDOS			= 0x64, // MS-DOS  Code page 852
			NordicMSDOS		= 0x65, // MS-DOS  Code page 865 (Nordic)
			RussianMSDOS	= 0x66, // MS-DOS  Code page 866
			IcelandicMSDOS	= 0x67, // MS-DOS  Code page 861
			KamenickyMSDOS	= 0x68, // MS-DOS  Code page 895 (Kamenicky - Czech)
			MazoviaMSDOS	= 0x69, // MS-DOS  Code page 620 (Mazovia - Polish)
			GreekMSDOS		= 0x6A,	// MS-DOS  Code page 737
			TurkishMSDOS	= 0x6B, // MS-DOS  Code page 857 (Turkish)
			RussianMacintosh= 0x96, // Macintosh  Code page 10007
			EEMacintosh		= 0x97, // Macintosh  Code page
			StandardMacintosh=0x04, // Macintosh  Code page 10000
			GreekMacintosh	= 0x98, // Macintosh  Code page 10006
			WindowsANSI		= 0x03,	// Windows  Code page 1252
			WindowsEE		= 0xC8, // Windows  Code page 1250
			RussianWindows	= 0xC9, // Windows  Code page 1251
			TurskishWindows	= 0xCA, // Windows  Code page 1254
			GreekWindows	= 0xCB  // Windows  Code page 1253
		}
		#endregion

		#region Data Structure
		/// <summary>
		/// Maps the 32-byte file header. Bytes that have no field here are written as zero and
		/// ignored when read.
		/// </summary>
		public class FileHeader
		{
			/// <summary>
			/// The low three bits hold the version, which the Version getter requires to be 3. Bits
			/// 0x80 and 0x08 mark a memo file.
			/// </summary>
			public byte Signature = 3;
			public DateTime LastUpdateDate;
			public int NumberOfRecords;
			public short LengthOfHeader;
			public short LengthOfRecord;
			public byte IncompleteTransactionFlag;
			public byte EncryptionFlag;
			public byte LanguageDriver;

			/// <summary>
			/// HasMemo reports true when either the 0x80 or the 0x08 bit is set.
			/// </summary>
			private const byte MemoFieldMask = 0x88;

			public void CopyFrom(FileHeader header)
			{
				this.Signature					= header.Signature;
				this.LastUpdateDate				= header.LastUpdateDate;
				this.NumberOfRecords			= header.NumberOfRecords;
				this.LengthOfHeader				= header.LengthOfHeader;
				this.LengthOfRecord				= header.LengthOfRecord;
				this.IncompleteTransactionFlag	= header.IncompleteTransactionFlag;
				this.EncryptionFlag				= header.EncryptionFlag;
				this.LanguageDriver				= header.LanguageDriver;
			}

			public FileHeader Clone()
			{
				FileHeader header = new FileHeader();
				header.CopyFrom(this);
				return header;
			}

			/// <summary>
			/// The getter throws for any signature whose low three bits are not 3. ReadHeader calls
			/// it, so files of other versions fail while the header is being read. The setter ORs
			/// its bits into Signature before it checks the value, so a rejected value still leaves
			/// those bits set.
			/// </summary>
			public Version Version
			{
				get
				{
					if ((Signature & 0x07) != 0x03)
						throw new NotImplementedException("The current implementation supports only dBASE III format.");
					return Version.dBASEIII;
				}
				set
				{
					switch (value)
					{
						case Version.dBASEIII:
							this.Signature |= 0x03;
							break;
						case Version.dBASEIV:
							this.Signature |= 0x03;
							break;
						case Version.dBASEV:
							this.Signature |= 0x05;
							break;
					}
					if (value != Version.dBASEIII)
						throw new NotImplementedException("The current implementation supports only dBASE III format.");
				}
			}

			public bool HasMemo
			{
				get
				{
					return (Signature & MemoFieldMask) > 0;
				}
				set
				{
					// clear masked bits
					this.Signature &= 0x77;
					// set memo bit
					this.Signature |= 0x80;
					// only dBASE IV and higher may have the dBASE IV memo bit set
					if (this.Version != Version.dBASEIII)
						this.Signature |= 0x08;
				}
			}

			public bool IsTransactionComplete
			{
				get
				{
					return (IncompleteTransactionFlag == 0);
				}
			}

			public bool IsEncrypted
			{
				get
				{
					return (bool)EncryptionFlag.AssistedObjectValue();
				}
			}

			public CodePage CodePage
			{
				get
				{
					return (CodePage)LanguageDriver;
				}
				set
				{
					LanguageDriver = (byte)value;
				}
			}

			/// <summary>
			/// Derived from the header length: (97 - 33) / 32 = 2 columns. The setter is how
			/// FinishHeader sets LengthOfHeader before writing.
			/// </summary>
			public byte NumberOfColumns
			{
				get
				{
					return (byte)((LengthOfHeader - 1 - 32) / 32);
				}
				set
				{
					LengthOfHeader = (short)(value * 32 + 32 + 1);
				}
			}

			/// <summary>
			/// Always seeks to the start first, so the stream position before the call does not
			/// matter.
			/// </summary>
			public void Read(Stream input)
			{
				// move to the beginning of the stream (file)
				input.Seek(0, SeekOrigin.Begin);

				// read the stream (file) header
				byte[] fileHeader = new byte[32];
				input.Read(fileHeader, 0, fileHeader.Length);

				Read(fileHeader);
			}

			public void Write(Stream output)
			{
				byte[] fileHeader = Write();
				output.Write(fileHeader, 0, fileHeader.Length);
			}

			/// <summary>
			/// The date is stored as year minus 1900, month and day, so 124, 1, 31 reads as
			/// 2024-01-31. A month or day of 0 makes the DateTime constructor throw
			/// ArgumentOutOfRangeException. The integers are decoded in the machine's byte order.
			/// </summary>
			public void Read(byte[] bts)
			{
				Signature			= bts[0];
				LastUpdateDate		= new DateTime(bts[1] + 1900, bts[2], bts[3]);
				NumberOfRecords		= BitConverter.ToInt32(bts, 4);
				LengthOfHeader		= BitConverter.ToInt16(bts, 8);
				LengthOfRecord		= BitConverter.ToInt16(bts, 10);
				IncompleteTransactionFlag = bts[14];
				EncryptionFlag		= bts[15];
				LanguageDriver		= bts[29];
			}

			/// <summary>
			/// Year 2024 is stored as 124. The transaction and encryption flags are not written, so
			/// bytes 14 and 15 stay zero.
			/// </summary>
			public byte[] Write()
			{
				byte[] bts = new byte[32];

				//format file header
				bts[0] = Signature;
				bts[1] = (byte)(LastUpdateDate.Year - 1900);
				bts[2] = (byte)(LastUpdateDate.Month);
				bts[3] = (byte)(LastUpdateDate.Day);
				
				// copy integer values
				Array.Copy(BitConverter.GetBytes(NumberOfRecords), 0, bts, 4, 4);
				Array.Copy(BitConverter.GetBytes(LengthOfHeader), 0, bts, 8, 2);
				Array.Copy(BitConverter.GetBytes(LengthOfRecord), 0, bts, 10, 2);

				bts[29] = LanguageDriver;

				return bts;
			}

		}

		/// <summary>
		/// Maps a 32-byte field descriptor: the name in bytes 0 to 10, the type letter at 11, the
		/// length at 16, the decimal count at 17 and byte 23 as SET.
		/// </summary>
		public class FieldHeader
		{
			public String FieldName = "";
			public byte FieldType = 0;
			public byte FieldLength = 0;
			public byte DecimalCount = 0;
			public byte SET = 0;

			/// <summary>
			/// Cached enum form of FieldType; Undefined means it is recomputed on the next read.
			/// CopyFrom does not copy it, so a clone recomputes it from FieldType.
			/// </summary>
			private DataType m_DT = DataType.Undefined;

			public void CopyFrom(FieldHeader header)
			{
				this.FieldName		= header.FieldName;
				this.FieldType		= header.FieldType;
				this.FieldLength	= header.FieldLength;
				this.DecimalCount	= header.DecimalCount;
				this.SET			= header.SET;
			}

			public FieldHeader Clone()
			{
				FieldHeader field = new FieldHeader();
				field.CopyFrom(this);
				return field;
			}

			/// <summary>
			/// The setter also overwrites FieldLength with the type's DefaultSize; Character
			/// becomes 253. Set any custom length after setting DataType, not before.
			/// </summary>
			public DataType DataType
			{
				get
				{
					if (m_DT == DataType.Undefined)
						m_DT = ((int)FieldType).AssistedObjectValue().ToEnum<DataType>();
					return m_DT;
				}
				set
				{
					FieldType		= (byte)value.ToEnumElement().NumericValue;
					FieldLength		= (byte)((ValueAssistant)value.ToEnumElement().Properties["DefaultSize"]).IntValue;
					m_DT			= value;
				}
			}

			/// <summary>
			/// Number maps to int when DecimalCount is 0 and to double otherwise. Types with no
			/// case here, such as Binary, General, Picture and VariField, map to object.
			/// </summary>
			public Type Type
			{
				get
				{
					switch (this.DataType)
					{
						case DataType.Autoincrement:
						case DataType.Integer:
							return typeof(int);
						case DataType.Character:
							return typeof(string);
						case DataType.Double:
						case DataType.Currency:
							return typeof(double);
						case DataType.Timestamp:
						case DataType.Date:
						case DataType.DateTime:
							return typeof(DateTime);
						case DataType.Floating:
							return typeof(float);
						case DataType.Logical:
							return typeof(bool);
						case DataType.Memo:
							return typeof(string);
						case DataType.Number:
							if (DecimalCount == 0)
								return typeof(int);
							return typeof(double);
						default:
							return typeof(System.Object);
					}
				}
				// Matches on the full CLR type name, and every type not listed falls back to
				// Character; System.Int64 and System.String both become Character. Assigning
				// DataType resets FieldLength to its default, so an int becomes Number with length
				// 20 and 0 decimals, and a double becomes Number with length 20 and 15 decimals.
				set
				{
					DataType dataType = DataType.Character;
					switch (value.FullName)
					{
						case "System.Int16":
						case "System.Int32":
						case "System.Single":
						case "System.Double":
						case "System.Decimal":
							dataType = DataType.Number;
							break;
						case "System.Boolean":
							dataType = DataType.Logical;
							break;
						case "System.DateTime":
							dataType = DataType.Date;
							break;
					}
					this.DataType = dataType;

					// Whole-number types are written with no decimal places. Other numbers keep
					// the DecimalCount they already had, and get 15 (about the digits a double
					// holds) in place of none, so their fractions are written.
					if (value.FullName == "System.Int16" || value.FullName == "System.Int32")
						this.DecimalCount = 0;
					else if (dataType == DataType.Number && this.DecimalCount == 0)
						this.DecimalCount = 15;
				}
			}

			public void Read(Stream input)
			{
				// read the header
				byte[] header = new byte[32];
				input.Read(header, 0, header.Length);
				Read(header);
			}

			/// <summary>
			/// Reads one byte first. A 0x0D ends the descriptor list, and the method then returns
			/// false with the stream just past that byte, which is where ReadHeader stops adding
			/// fields.
			/// </summary>
			public bool TryRead(Stream input)
			{
				// read the header
				byte[] header = new byte[32];
				input.Read(header, 0, 1);
				// CTRL+M separator? (skip it...)
				if (header[0] != 0x0D)
				{
					input.Read(header, 1, header.Length - 1);
					Read(header);
					return true;
				}
				
				return false;
			}

			public void Write(Stream output)
			{
				byte[] header = Write();
				output.Write(header, 0, header.Length);
			}

			/// <summary>
			/// The name ends at the first zero byte or after 11 bytes. Resetting m_DT and then
			/// reading DataType makes the type be recomputed from the new FieldType right away.
			/// </summary>
			public void Read(byte[] bts)
			{
				int n = 0;
				for (n = 0; n < 11; n++)
					if (bts[n] == 0)
						break;
				byte[] strName = new byte[n];
				Array.Copy(bts, 0, strName, 0, strName.Length);

				FieldName		= TextIO.StringFromBytes(strName);
				FieldType		= bts[11];
				FieldLength		= bts[16];
				DecimalCount	= bts[17];
				SET				= bts[23];

				m_DT = DataType.Undefined;
				DataType dt = this.DataType;
			}

			/// <summary>
			/// The name is cut to 11 characters. Unused bytes stay zero, which gives the zero
			/// padding that Read relies on to find where the name ends.
			/// </summary>
			public byte[] Write()
			{
				byte[] bts = new byte[32];

				//format file header
				byte[] fieldName = TextIO.BytesFromString(FieldName.SafeSubstring(0, 11));
				Array.Copy(fieldName, bts, fieldName.Length);

				bts[11] = FieldType;
				bts[16] = FieldLength;
				bts[17] = DecimalCount;
				bts[23] = SET;

				return bts;
			}

			/// <summary>
			/// Type is set first, which also sets the default length. A string column with
			/// MaxLength from 1 to 253 keeps that length, and a larger MaxLength keeps 253.
			/// MaxLength -1, which is DataColumn's unlimited default, turns the field into Memo
			/// with length 10.
			/// </summary>
			public void FromDataColumn(DataColumn col)
			{
				this.FieldName = col.ColumnName.SafeSubstring(0, 11);
				this.Type = col.DataType;
				if (this.DataType == DataType.Character) 
				{
					if (col.MaxLength > 0)
					{
						if (col.MaxLength <= (int)(ValueAssistant)DataType.Character.ToEnumElement().Properties["DefaultSize"])
						{
							this.FieldLength = (byte)col.MaxLength;
						}
					}
					else
						// unlimited length hack :((
						this.DataType = DataType.Memo;
				}
			}

			/// <summary>
			/// MaxLength is copied only for Character fields. Other types keep the DataColumn
			/// default.
			/// </summary>
			public DataColumn ToDataColumn()
			{
				DataColumn col = new DataColumn();
				col.ColumnName = this.FieldName;
				col.DataType = this.Type;
				if (this.DataType == DataType.Character) 
				{
					// force maxlength - this allows further data adding to column
					col.MaxLength = (int)this.FieldLength;
				}
				return col;
			}
		}
		#endregion

		#region Data Body
		/// <summary>
		/// Holds one row. A read record keeps the raw row string and its fields split into a list.
		/// A written record starts as a StringBuilder of spaces and has memo text held aside until
		/// WriteRecord stores it.
		/// </summary>
		public class Record
		{
			#region Internal data - memo values
			
			/// <summary>
			/// Maps a field index to its memo text. The indexer setter fills it, and WriteRecord
			/// writes each entry to the memo file and puts the block number into the field.
			/// </summary>
			internal Dictionary<int, string> m_MemoValues = new Dictionary<int, string>();

			#endregion

			#region Private data

			// parent of this record
			private DBFFile m_Owner;
			// when writing - new row data;
			internal StringBuilder		m_Row;
			// when reading - only read a row as string
			internal string				m_RowAsString;
			// when reading - may indicate memofile for extract of memo data
			private FileStream			m_MemoFile;
			// when reading - transformed rows to easy access and manipulation
			private List<string>		m_FieldValues;
			// value indicate position of this bloat in the table/file
			private int					m_RecordIndex = -1;

			#endregion

			#region Constructors

			/// <summary>
			/// Splits the row after the flag byte using each field's length; lengths 10 and 8 give
			/// Substring(1, 10) and Substring(11, 8). A row shorter than the sum of the field
			/// lengths throws ArgumentOutOfRangeException.
			/// </summary>
			internal Record(DBFFile dbf, int nRecordIndex, string strRow, FileStream fsMemo)
			{
				m_Owner = dbf;
				m_RowAsString = strRow;
				m_MemoFile = fsMemo;
				m_RecordIndex = nRecordIndex;

				int i = 1, j = 0;
				m_FieldValues = new List<string>();

				foreach (FieldHeader fh in m_Owner.Fields)
				{
					j = fh.FieldLength;
					m_FieldValues.Add(strRow.Substring(i, j));
					i += j;
				}
			}

			/// <summary>
			/// Sized from Header.LengthOfRecord, so FinishHeader or a header read must have set it
			/// first. All spaces means every field and the deletion flag start out blank.
			/// </summary>
			internal Record(DBFFile dbf)
			{
				m_Owner = dbf;
				m_Row = new StringBuilder(new String(' ', m_Owner.Header.LengthOfRecord));
			}

			#endregion

			#region Properties - for search

			public DBFFile Owner
			{
				get
				{
					return m_Owner;
				}
			}

			public long		Index
			{
				get
				{
					return m_RecordIndex;
				}
			}

			/// <summary>
			/// The getter checks the write buffer when there is one, and the read row otherwise.
			/// The setter writes into m_Row, which exists only for records from BeginRecord.
			/// </summary>
			public bool		Deleted
			{
				get
				{
					return (m_Row?[0] ?? m_RowAsString[0]) == '*';
				}
				set
				{
					m_Row[0] = (value ? '*' : ' ');
				}
			}
			#endregion

			#region Indexers - for access - to field data
			public ValueAssistant this[string strFieldName]
			{
				get
				{
					return this[m_Owner.GetFieldIndex(strFieldName)];
				}
				set
				{
					this[m_Owner.GetFieldIndex(strFieldName)] = value;
				}
			}

			/// <summary>
			/// For a memo field, the text holds a block number. A missing memo file or blank text
			/// gives NullValue; otherwise the memo text is read from that block.
			/// </summary>
			public ValueAssistant this[int iField]
			{
				get
				{
					string rawData			= GetFieldValue(iField);
					ValueAssistant raw		= rawData.AssistedStringValue();
					ValueAssistant value	= new NullValue();

					FieldHeader fh = m_Owner.Fields[iField];
					if (fh.DataType == DataType.Memo)
					{
						if (m_MemoFile == null)
							return new NullValue();

						if (rawData.Trim().Length == 0)
							return new NullValue();

						StringBuilder data = new StringBuilder();

						// A field reading "0000000003" seeks to byte 3 * 512 = 1536.
						long lIndex = (long)raw;
						m_MemoFile.Seek(lIndex * MEMO_BLOCK_SIZE, SeekOrigin.Begin);

						int ii;
						byte[] bts = new byte[MEMO_BLOCK_SIZE];
						do
						{
							// Reads block by block and trims trailing 0x00 and 0x1A bytes from
							// each block, though byte 0 is never trimmed. It goes on only while a
							// full block was read and that block's last byte is neither 0x1A nor
							// 0x00.
							ii = m_MemoFile.Read(bts, 0, bts.Length);
							int j = ii - 1;
							for (; j > 0 && (bts[j] == 0x00 || bts[j] == 0x1A); j--);
							if (j >= 0)
							{
								byte[] cTextBlock = new byte[j + 1];
								Array.Copy(bts, cTextBlock, cTextBlock.Length);
								data.Append(TextIO.StringFromBytes(cTextBlock));
							}
						}
						while (ii >= MEMO_BLOCK_SIZE && bts[511] != 0x1A && bts[511] != 0x00);
						
						value = data.ToString().AssistedStringValue();
					}
					else
					{
						value = raw;
						switch (fh.DataType)
						{
							case DataType.Number:
								if (fh.DecimalCount == 0)
									value.SetInt();
								else
									value.SetDouble();
								break;
							// Expects eight characters such as "20240131". A leading blank or a
							// parse failure gives null.
							case DataType.Date:
								if (rawData[0] != ' ')
									try
									{
										value = DateTime.ParseExact(
											rawData, 
											"yyyyMMdd",
											CultureInfo.InvariantCulture).AssistedObjectValue();
									}
									catch
									{
										value.SetNull();
									}
								else
									value.SetNull();
								break;
							// The eight characters are turned back into bytes. The first four are
							// a day number and the next four are milliseconds, both in machine
							// byte order. Day 2415021 with 3600000 ms gives 1900-01-01 01:00, and
							// smaller day numbers clamp to 1900-01-01. Too few bytes throw, and
							// the catch turns that into null.
							case DataType.DateTime:
								try
								{
									byte[] dtv = Encoding.ASCII.GetBytes(rawData);

									DateTime jd_julian = new DateTime(1900, 1, 1);

									jd_julian = jd_julian.AddDays(Math.Max(BitConverter.ToInt32(dtv, 0) - 2415021, 0));

									jd_julian = jd_julian.AddMilliseconds(BitConverter.ToInt32(dtv, 4));

									value = jd_julian.AssistedObjectValue();
								}
								catch
								{
									value.SetNull();
								}
								break;
							// '?' or a blank means the value is unknown, so it becomes null.
							case DataType.Logical:
								if (rawData[0] == '?' || rawData[0] == ' ')
									value.SetNull();
								else
									value.SetBool();
								break;
							default:
								value.SetText();
								break;
						}
					}

					return value;
				}
				// Blank memo values are ignored, so they do not clear memo text set earlier. Other
				// types are formatted to text and placed into the row. Types not listed, such as
				// DateTime, write an empty string.
				set
				{
					FieldHeader fh = m_Owner.Fields[iField];
					if (fh.DataType == DataType.Memo)
					{
						if (value.IsBlank == false)
							m_MemoValues[iField] = value.TextValue;
					}
					else
					{
						string strValue = "";

						switch (fh.DataType)
						{
							case DataType.Character:
								strValue = value.TextValue;
								break;
							case DataType.Number:
								// Builds a format such as "{0,10:F2}", which right-aligns the
								// number in the field width; 3.5 becomes "      3.50".
								// SetFieldValue then keeps only the leftmost FieldLength
								// characters.
								strValue = String.Format(CultureInfo.InvariantCulture, String.Format("{{0,{0}:F{1}}}", fh.FieldLength, fh.DecimalCount), value.DecimalValue);
								break;
							case DataType.Logical:
								if (value.IsNull)
									strValue = "?";
								else
									strValue = value.DisplayedAsBooleanTF;
								break;
							case DataType.Date:
								// A blank value or one that is not a date writes an empty string.
								if (value.IsBlank == false && value.IsDate)
									strValue = value.DisplayedAsFormattedDate("yyyyMMdd");
								break;
						}

						SetFieldValue(iField, strValue);
					}
				}
			}

			internal void SetMemoIndex(int iField, long lIndex)
			{
				// Writes ten zero-padded digits, so block 3 becomes "0000000003". This fills the
				// default memo length of 10 exactly.
				SetFieldValue(iField, String.Format("{0:0000000000}", lIndex));
			}

			/// <summary>
			/// Read records use the pre-split list. Written records slice the builder at the
			/// field's cached offset.
			/// </summary>
			private string GetFieldValue(int iField)
			{
				string value = "";

				if (m_FieldValues != null)
					value = m_FieldValues[iField];
				else
				{
					short fieldStart = this.GetFieldPosition(iField);
					byte fieldLength = m_Owner.Fields[iField].FieldLength;

					value = (m_RowAsString ?? m_Row.ToString()).Substring(fieldStart, fieldLength);
				}

				return value;
			}

			/// <summary>
			/// Cuts the value to the field length before copying it into m_Row, so it works only on
			/// records from BeginRecord.
			/// </summary>
			private void SetFieldValue(int iField, string strValue)
			{
				short fieldStart = this.GetFieldPosition(iField);
				byte fieldLength = m_Owner.Fields[iField].FieldLength;

				string value = strValue.SafeSubstring(0, fieldLength);

				m_Row.CopyFrom(value, fieldStart);
			}

			private short GetFieldPosition(int iField)
			{
				if ((iField < 0) || (iField >= m_Owner.Fields.Count))
					throw new ArgumentOutOfRangeException("Access of non existing field");

				return m_Owner.FieldPositions[iField];
			}
			#endregion
		}

		#region Control Tokens

		/// <summary>
		/// Base for the reader and writers. It owns both file streams and derives the memo path by
		/// swapping the extension, so data/t.dbf pairs with data/t.dbt.
		/// </summary>
		public abstract class FileAccess : IDisposable
		{
			protected DBFFile			m_Owner;
			protected FileStream		m_File;
			protected FileStream		m_MemoFile;
			protected string			m_FileName		= "";
			protected string			m_MemoFileName	= "";

			#region Callbacks
			public event ProcessHeader OnProcessHeader;
			#endregion

			#region Construction
			public FileAccess(DBFFile dbf, string strFileName)
			{
				m_Owner = dbf;
				m_FileName = strFileName;

				m_MemoFileName = Path.ChangeExtension(m_FileName, ".dbt");
			}
			#endregion

			public DBFFile Owner
			{
				get
				{
					return m_Owner;
				}
			}

			/// <summary>
			/// The callback runs after the fixed header is read and before the version check and
			/// field reading. Checking Version makes any header that is not dBASE III throw here.
			/// Field descriptors are then added to the owner until TryRead meets the 0x0D
			/// terminator.
			/// </summary>
			protected void ReadHeader()
			{
				// move to the beginning of the stream (file)
				m_File.Seek(0, SeekOrigin.Begin);
				
				// read the stream (file) header
				m_Owner.Header.Read(m_File);

				// if there is a process header callback - call it
				if (OnProcessHeader != null)
					OnProcessHeader(m_Owner.Header);

				Version version = m_Owner.Header.Version;
				
				// read field headers
				bool bFinish;
				do
				{
					FieldHeader fh =  new FieldHeader();
					bFinish = fh.TryRead(m_File);
					if (bFinish)
						m_Owner.AddField(fh);
				}
				while (bFinish);
			}
			#region IDisposable Members

			/// <summary>
			/// Flushes and closes the memo file first, then the table. Nulling each stream makes a
			/// second call do nothing.
			/// </summary>
			public virtual void Dispose()
			{
				if (m_MemoFile != null)
				{
					m_MemoFile.Flush();
					m_MemoFile.Close();
					m_MemoFile.Dispose();
					m_MemoFile = null;
				}
				if (m_File != null)
				{
					m_File.Flush();
					m_File.Close();
					m_File.Dispose();
					m_File = null;
				}
			}

			#endregion
		}

		public class Reader : FileAccess
		{
			public Reader(DBFFile dbf, string strFileName)
				: this(dbf, strFileName, null, null)
			{
			}

			public Reader(DBFFile dbf, string strFileName, NewRecord onNewRecord, ProcessHeader onProcessHeader)
				: base(dbf, strFileName)
			{
				// setup callbacks
				this.OnNewRecord += onNewRecord;
				this.OnProcessHeader += onProcessHeader;

				// just open DBF file for read only
				m_File = new FileStream(m_FileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);

				// once file is open - read the header
				ReadHeader();

				// The memo file is opened here too, so records from ReadRecord read their memos
				// as those from Read do; without it memo values stay null.
				if (m_Owner.Header.HasMemo)
					try
					{
						// A missing or unopenable memo file is ignored; memo fields then read as
						// null.
						m_MemoFile = new FileStream(m_MemoFileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
					}
					catch
					{
					}

				// after the header, file pointer points at the very first first data record ready for reading
				m_File.Seek(m_Owner.Header.LengthOfHeader, SeekOrigin.Begin);
			}

			#region Callbacks
			public event NewRecord OnNewRecord;
			#endregion

			#region Reading

			public int Read()
			{
				return Read(null, false);
			}

			public int Read(object operationState)
			{
				return Read(operationState, false);
			}

			public int Read(bool bReadDeleted)
			{
				return Read(null, bReadDeleted);
			}

			/// <summary>
			/// Reads every record from 0 to NumberOfRecords - 1.
			/// </summary>
			public int Read(object operationState, bool bReadDeleted)
			{
				return Read(0, m_Owner.Header.NumberOfRecords - 1, operationState, bReadDeleted);
			}

			public int Read(int nRecordsToRead)
			{
				return Read(nRecordsToRead, (object)null);
			}

			public int Read(int nRecordsToRead, object operationState)
			{
				return Read(nRecordsToRead, operationState, false);
			}

			/// <summary>
			/// Counts from the current position; at record 5, reading 3 covers records 5 to 7.
			/// </summary>
			public int Read(int nRecordsToRead, object operationState, bool bReadDeleted)
			{
				int nFirstRead	= this.CurrentRecord;
				int nLastToRead	= nFirstRead + nRecordsToRead - 1;
				return Read(nFirstRead, nLastToRead, operationState, bReadDeleted);
			}

			public int Read(int nFirstRecord, int nLastRecord, bool bReadDeleted)
			{
				return Read(nFirstRecord, nLastRecord, null, bReadDeleted);
			}

			public int Read(int nFirstRecord, int nLastRecord, object operationState)
			{
				return Read(nFirstRecord, nLastRecord, operationState, false);
			}

			/// <summary>
			/// Passing -1 as the first record continues from the current position. The last record
			/// is clamped to the header's count. Because of the do-while, at least one read is
			/// tried even when the last record comes before the first. The return value counts
			/// records consumed, skipped deleted ones included; with first 0, last 9 and 4 records
			/// it returns 4.
			/// </summary>
			public int Read(int nFirstRecord, int nLastRecord, object operationState, bool bReadDeleted)
			{
				if (m_Owner.Header.HasMemo)
					try
					{
						if (m_MemoFile == null)
							m_MemoFile = new FileStream(m_MemoFileName, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read);
					}
					catch
					{
					}

				if (nFirstRecord != -1)
					PositionAtRecord(nFirstRecord);
				else
					nFirstRecord = this.CurrentRecord;

				if (nLastRecord >= m_Owner.Header.NumberOfRecords)
					nLastRecord = m_Owner.Header.NumberOfRecords - 1;

				int iRecord = nFirstRecord;
				do
				{
					Record record = this.ReadRecord(iRecord);
					if (record == null)
						break;

					if (bReadDeleted || !record.Deleted)
					{
						if (OnNewRecord != null)
							OnNewRecord(record, operationState);
					}

					iRecord++;
				}
				while (iRecord <= nLastRecord);

				return iRecord - nFirstRecord;
			}


			/// <summary>
			/// Reads at the current position and moves it forward by one record.
			/// </summary>
			public Record ReadRecord()
			{
				return ReadRecord(this.CurrentRecord);
			}

			/// <summary>
			/// Returns null when fewer than LengthOfRecord bytes remain, for example when only the
			/// one-byte 0x1A end marker is left.
			/// </summary>
			private Record ReadRecord(int nCurrentRecord)
			{
				byte[] bts = new byte[m_Owner.m_Header.LengthOfRecord];
				if (m_File.Read(bts, 0, bts.Length) < bts.Length)
					return null;
				String strRow = TextIO.StringFromBytes(bts);

				return new Record(m_Owner, nCurrentRecord, strRow, m_MemoFile);
			}

			private void PositionAtRecord(int lRecord)
			{
				// With a header of 97 and a record length of 19, record 2 starts at 97 + 38 = 135.
				long lRecordOffset = m_Owner.Header.LengthOfHeader + m_Owner.Header.LengthOfRecord * lRecord;
				m_File.Seek(lRecordOffset, SeekOrigin.Begin);
			}

			public int CurrentRecord
			{
				get
				{
					// The inverse of PositionAtRecord: position 135 gives (135 - 97) / 19 = 2.
					return (int)((m_File.Position - m_Owner.Header.LengthOfHeader) / m_Owner.Header.LengthOfRecord);
				}
				set
				{
					PositionAtRecord(value);
				}
			}

			public int LastRecordRead
			{
				get
				{
					// Right after ReadRecord, this is the index of the record just returned.
					return this.CurrentRecord - 1;
				}
			}

			#endregion
		}

		public abstract class Writer : FileAccess
		{
			internal Writer(DBFFile dbf, string strFileName) : base(dbf, strFileName)
			{
			}

			#region Protected data
			/// <summary>
			/// m_NextMemoBlock is the block number the next memo will get. m_RecordsCount is the
			/// count written into the header on Dispose.
			/// </summary>
			protected long	m_NextMemoBlock = 0;
			protected int	m_RecordsCount	= 0;
			#endregion

			/// <summary>
			/// Only creates a blank record; nothing is written until WriteRecord.
			/// </summary>
			public Record BeginRecord()
			{
				return new Record(m_Owner);
			}

			/// <summary>
			/// Memos are written before the row because the row must first hold each memo's block
			/// number. Each memo starts on a block boundary and is followed by two 0x1A bytes. The
			/// block counter then moves forward by the blocks used, rounded up: 600 text bytes plus
			/// 2 is 602, which takes 2 blocks. A record with memo values needs an open memo file.
			/// </summary>
			public void WriteRecord(Record row)
			{
				// before data save - check for presence of memo - write memo defore saving of DBF data
				foreach(KeyValuePair<int, string> dpMemo in row.m_MemoValues)
				{
					row.SetMemoIndex(dpMemo.Key, this.m_NextMemoBlock);

					long lNewPosition = m_MemoFile.Position;
					if ((lNewPosition % MEMO_BLOCK_SIZE) > 0)
					{
						lNewPosition += (MEMO_BLOCK_SIZE - (lNewPosition % MEMO_BLOCK_SIZE));
						m_MemoFile.Seek(lNewPosition, SeekOrigin.Begin);
					}
					
					// store memo value
					byte[] bts = TextIO.BytesFromString(dpMemo.Value);
					byte[] eof = new byte[] { 0x1A, 0x1A };

					long lBytesWritten = bts.Length + eof.Length;
					m_NextMemoBlock += lBytesWritten / MEMO_BLOCK_SIZE;
					if (lBytesWritten % MEMO_BLOCK_SIZE > 0)
						m_NextMemoBlock++;

					// store DBT row
					m_MemoFile.Write(bts, 0, bts.Length);
					m_MemoFile.Write(eof, 0, eof.Length);
				}

				// Rows are written in call order, each right after the previous one.
				byte[] bDbfRow = TextIO.BytesFromString(row.m_Row.ToString());

				// store DBF row
				m_File.Write(bDbfRow, 0, bDbfRow.Length);

				// note the amount of records processed
				m_RecordsCount++;
			}

			/// <summary>
			/// The 0x1A byte closes the data. The header is then rewritten with the final count, so
			/// the file's record count is correct only after Dispose.
			/// </summary>
			public override void  Dispose()
			{
				if (m_File != null)
				{
					// ... and the end-of-file marker
					m_File.WriteByte(0x1A);

					// upadte & rewrite the file header
					m_Owner.Header.NumberOfRecords = m_RecordsCount;
					m_File.Seek(0, SeekOrigin.Begin);
					m_Owner.Header.Write(m_File);

					// get to the end of file again
					m_File.Seek(0, SeekOrigin.End);
				}

				base.Dispose();
			}
		}

		public class FullWriter : Writer
		{
			/// <summary>
			/// The order matters here. FinishHeader sets the lengths and the memo flag, and that
			/// flag decides whether a memo file is created. The header, the descriptors and then
			/// 0x0D follow.
			/// </summary>
			internal FullWriter(DBFFile dbf, string strFileName) : base(dbf, strFileName)
			{
				// update the header
				m_Owner.FinishHeader();

				// create new files
				m_File = new FileStream(m_FileName, FileMode.Create, System.IO.FileAccess.Write, FileShare.None);

				if (m_Owner.Header.HasMemo)
					try
					{
						m_MemoFile = new FileStream(m_MemoFileName, FileMode.Create, System.IO.FileAccess.Write, FileShare.None);
					} 
					catch
					{
					}

				// format and write the header
				m_Owner.Header.Write(m_File);

				// add field headers - do not create record - we have all the data internally;
				foreach (FieldHeader fh in m_Owner.Fields)
					fh.Write(m_File);
				
				// write CTRL+M before writing actual data
				m_File.WriteByte(0x0D);

				// write memo header file
				if (m_MemoFile != null)
				{
					// The first memo block is reserved as a header, so memos start at block 1.
					byte[] block = new byte[MEMO_BLOCK_SIZE];
					block[0] = 0x03;
					m_MemoFile.Write(block, 0, block.Length);
					m_NextMemoBlock = 1;
				}
			}
		}

		public class Appender : Writer
		{
			/// <summary>
			/// Opens the file without sharing and reads its header and fields into the owner, so
			/// the owner should start with no fields. The stored count carries over into the count
			/// Dispose writes.
			/// </summary>
			internal Appender(DBFFile dbf, string strFileName) : base(dbf, strFileName)
			{
				// append to existing file
				m_File = new FileStream(m_FileName, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None);
				ReadHeader();

				// backup currently writtem rows count
				this.m_RecordsCount = m_Owner.Header.NumberOfRecords;

				// file position - over the end-of-file marker
				m_File.Seek(-1, SeekOrigin.End);

				if (m_Owner.Header.HasMemo)
					try
					{
						// create or append to memo file
						m_MemoFile = new FileStream(m_MemoFileName, FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, FileShare.None);
						// file position - at the end of file
						m_MemoFile.Seek(0, SeekOrigin.End);
						// The next memo block is the file length in blocks, rounded up: 1600 bytes
						// is 3 full blocks plus a remainder, so the next block is 4.
						long lNewMemoSize = m_MemoFile.Length;
						m_NextMemoBlock = lNewMemoSize / MEMO_BLOCK_SIZE;
						if (lNewMemoSize % MEMO_BLOCK_SIZE > 0)
							m_NextMemoBlock++;
					} 
					catch
					{
					}
			}
		}
	}
	#endregion
	#endregion
}
