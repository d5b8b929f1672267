/*
 * Wraps an IDataReader so that callers see at most a fixed number of rows per portion: Read
 * returns false once the portion is full, and NextPortion resets the count so reading resumes on
 * the same underlying reader. With doNotClose, Close only marks the wrapper closed, which keeps
 * the underlying reader open for the next portion, and NextPortion clears that mark. Most other
 * members pass straight through to the wrapped reader.
 */
using System;
using System.Data;


namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// This simple class is aimed to work together with DatabaseReaderFilling extensions to loading cache
    /// </summary>
    public class PortionalDataReader : IDataReader
    {
        private readonly IDataReader instance;
        private readonly int portion;
        private readonly bool doNotClose;
        private int portionRead;
        private int portionReadTotal;
        private bool? isClosed;


        private PortionalDataReader(IDataReader instance, int portion, bool doNotClose)
        {
            this.instance = instance;
            // Sizes below 1 are raised to 1, so 0 or -5 both give one-row portions.
            this.portion = Math.Max(portion, 1);
            this.doNotClose = doNotClose;
            this.isClosed = false;
        }

        public static PortionalDataReader Create(IDataReader instance, int portion, bool doNotClose)
        {
            // A null reader yields null instead of a wrapper.
            return instance == null ? null : new PortionalDataReader(instance, portion, doNotClose);
        }
        #region IDataReader members

        /// <summary>
        /// Dispose passes through regardless of doNotClose.
        /// </summary>
        public void Dispose() => instance.Dispose();

        public string GetName(int i) => instance.GetName(i);

        public string GetDataTypeName(int i) => instance.GetDataTypeName(i);

        public Type GetFieldType(int i) => instance.GetFieldType(i);

        public object GetValue(int i) => instance.GetValue(i);

        public int GetValues(object[] values) => instance.GetValues(values);

        public int GetOrdinal(string name) => instance.GetOrdinal(name);

        public bool GetBoolean(int i) => instance.GetBoolean(i);

        public byte GetByte(int i) => instance.GetByte(i);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => instance.GetBytes(i,fieldOffset,buffer,bufferoffset,length);

        public char GetChar(int i) => instance.GetChar(i);

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => instance.GetChars(i, fieldoffset, buffer, bufferoffset, length);

        public Guid GetGuid(int i) => instance.GetGuid(i);

        public short GetInt16(int i) => instance.GetInt16(i);

        public int GetInt32(int i) => instance.GetInt32(i);

        public long GetInt64(int i) => instance.GetInt64(i);

        public float GetFloat(int i) => instance.GetFloat(i);

        public double GetDouble(int i) => instance.GetDouble(i);

        public string GetString(int i) => instance.GetString(i);

        public decimal GetDecimal(int i) => instance.GetDecimal(i);

        public DateTime GetDateTime(int i) => instance.GetDateTime(i);

        public IDataReader GetData(int i) => instance.GetData(i);

        public bool IsDBNull(int i) => instance.IsDBNull(i);
        #endregion

        #region IDataRecord members
        object IDataRecord.this[int i] => ((IDataRecord)instance)[i];
        object IDataRecord.this[string name] => ((IDataRecord)instance)[name];

        public int FieldCount => instance.FieldCount;

        public void Close()
        {
            if (!doNotClose)
            {
                instance.Close();
                return;
            }
            this.isClosed = true;
        }

        public DataTable GetSchemaTable() => instance.GetSchemaTable();

        public int Depth => instance.Depth;

        public bool IsClosed => this.isClosed ?? instance.IsClosed;

        /// <summary>
        /// Clamped to the current portion: 250 affected, 200 already read and a portion of 100 give
        /// min(50, 100) = 50, and a negative difference gives 0.
        /// </summary>
        public int RecordsAffected => Math.Max(Math.Min(instance.RecordsAffected - portionReadTotal, portion), 0);

        /// <summary>
        /// Refused once the portion is full; a successful move resets portionReadTotal but not
        /// portionRead.
        /// </summary>
        public bool NextResult()
        {
            if (portionRead >= portion)
                return false;

            var ret = instance.NextResult();
            if (ret)
                portionReadTotal = 0;

            return ret;
        }
        #endregion

        /// <summary>
        /// After a full first portion of 100, portionReadTotal becomes 100 and portionRead becomes
        /// 0; clearing isClosed makes IsClosed report the wrapped reader again.
        /// </summary>
        public void NextPortion()
        {
            portionReadTotal += portionRead;
            portionRead = 0;
            isClosed = null;
        }

        public bool Read()
        {
            // Returns false without calling the wrapped reader, so the next row is not consumed
            // and the following portion starts on it.
            if (portionRead >= portion)
                return false;

            var ret = instance.Read();
            if (ret)
                portionRead++;
            return ret;
        }
    }
}
