/*
 * Reads Excel files directly with ExcelDataReader, using a stream opened through NetFile instead
 * of OLE DB. NativeExcelConnectionInfo stores the file name and the first-row-as-header flag as
 * named attributes. _Open holds no resource and only decides whether the source can be used: web
 * files need a reader-capable provider, FTP and undefined locations are refused, and other paths
 * need a writer-capable provider or an existing file. Every schema or table read opens and
 * disposes its own stream, so _Close has nothing to release. Writing throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ExcelDataReader;
using EVRIVIK.Common;
using EVRIVIK.IO.Excel;
using EVRIVIK.Net.Internet;
using OM = DaltaLio.DL;
using OMD = DaltaLio.DL.DataAccess;
using OMO = DaltaLio.DL.MSOffice.DataAccess;

namespace DaltaLio.DL.MSOffice.DataAccess
{
    public class NativeExcelConnectionInfo : OMD.DAConnectionInfo
    {
        #region Attributes
        /// <summary>
        /// Keys used with the inherited indexer; the connection string must carry them for _Open
        /// and _ReadSchema to find the file.
        /// </summary>
        const string AttrFileName            = "file_name";
        const string AttrFirstRow            = "first_row_as_header";
        #endregion

        #region Properties
        public string FileName
        {
            get { return this[AttrFileName]; }
            set { this[AttrFileName] = value; }
        }

        /// <summary>
        /// Stored as text and converted back to bool on every read.
        /// </summary>
        public bool FirstRowAsHeader
        {
            get { return (bool)StringValue.Get(this[AttrFirstRow]); }
            set { this[AttrFirstRow] = ObjectValue.Get(value).TextValue; }
        }

        #endregion

        #region Constructor
        internal NativeExcelConnectionInfo()
        {
        }

        internal NativeExcelConnectionInfo(string strFile, bool bFirstRowAsHeader)
        {
            this.FileName = strFile;
            this.FirstRowAsHeader = bFirstRowAsHeader;
        }

        internal NativeExcelConnectionInfo(string strConnectionString)
            : base(strConnectionString)
        {
        }
        #endregion

        #region Validation
        public override bool Validate(ref string strErrorInfo)
        {
            if (!base.Validate(ref strErrorInfo))
                return false;

            if (FileName.Length == 0)
            {
                strErrorInfo = "File name is missing.";
                return false;
            }
            return true;
        }
        #endregion
    }

    public class NativeExcelConnection : OMD.DAConnection
    {
        public NativeExcelConnection(OMD.DAConnectionInfo daConnectionInfo) : base(daConnectionInfo)
        {
        }

        protected override bool _Open()
        {
            // Only the connection string is copied into a new info object, so the settings come
            // from that string and not from the type of the original info object.
            NativeExcelConnectionInfo ci = new NativeExcelConnectionInfo();
            ci.ConnectionString = this.ConnectionInfo.ConnectionString;

            NetFile netFile = new NetFile(ci.FileName);
            // A web location can only be read, so whether it opens depends only on the provider
            // being a reader.
            if (netFile.Protocol == NetFile.AccessProtocol.Web)
            {
                return this.Provider.ProviderCapabilities.IsReader;
            }
            else if (netFile.Protocol == NetFile.AccessProtocol.FTP || netFile.Protocol == NetFile.AccessProtocol.Undefined)
            {
                return false;
            }

            // A writer may create the file, so a missing file is accepted only when the provider
            // can write; otherwise the file must already exist.
            return (this.Provider.ProviderCapabilities.IsWriter || File.Exists(ci.FileName));
        }

        protected override void _Close()
        {
        }

        protected override DataSet _ReadSchema()
        {
            NativeExcelConnectionInfo ci = new NativeExcelConnectionInfo();
            ci.ConnectionString = this.ConnectionInfo.ConnectionString;

            NetFile netFile = new NetFile(ci.FileName);

            // Both using blocks dispose the reader and the stream even when BuildSchema throws.
            using (Stream strm = netFile.GetStream())
            {
                using (IExcelDataReader edr = EVRIVIK.IO.Excel.EDR.Core.Open(strm))
                {
                    // The header flag decides whether row one is treated as column names while the
                    // schema is built.
                    DataSet ds = EVRIVIK.IO.Excel.EDR.DataSetOperations.BuildSchema(edr, ci.FirstRowAsHeader);
                    return ds;
                }
            }
        }

        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            // Unlike _Open and _ReadSchema, this casts the info object, so ConnectionInfo must be
            // a NativeExcelConnectionInfo.
            NativeExcelConnectionInfo ci = (NativeExcelConnectionInfo)this.ConnectionInfo;

            // Existing rows are removed first, so each read replaces the table's contents and does
            // not append to them.
            dt.Rows.Clear();
            NetFile netFile = new NetFile(ci.FileName);

            using (Stream strm = netFile.GetStream())
            {
                using (IExcelDataReader edr = EVRIVIK.IO.Excel.EDR.Core.Open(strm))
                {
                    EVRIVIK.IO.Excel.EDR.DataSetOperations.LoadTable(edr, null, dt, null, ci.FirstRowAsHeader);
                }
            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            // Only reading is offered for this connection.
            throw new NotSupportedException("The method or operation is not implemented.");
        }
    }
}
