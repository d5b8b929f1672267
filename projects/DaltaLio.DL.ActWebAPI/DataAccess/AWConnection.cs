/*
 * Connects the generic data-access layer to the Act! Web API. _Open builds an authenticated
 * Connection from AWConnectionInfo, and _Close disposes it; reading and writing use that
 * connection, so the connection must be open first. The schema holds one table each for contacts,
 * groups, history and notes, built by their APICalls implementations and keyed on Id.
 * _OrderOfTables then drops tables the license tier does not allow. Reading a table selects every
 * entity through the table's APICalls and fills rows from them. Writing walks the added, deleted
 * and modified rows and sends create, delete or update calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;
using EVRIVIK.Logging;
using LogLevel = EVRIVIK.Logging.LoggingLevel;
using DaltaLio.DL.DataAccess;
using System.Windows.Forms;
using DaltaLio.DL.ActWebAPI.API;
using DaltaLio.Support;

namespace DaltaLio.DL.ActWebAPI.DataAccess
{
	/// <summary>
	/// Summary description for AWConnection.
	/// </summary>
    public class AWConnection : DAConnection
    {
        Connection m_Conn;

        const string TableGroups = "Groups";
        const string TableContacts = "Contacts";
        const string TableHistory = "History";
        const string TableNotes = "Contact Notes";
        const string TableActivities = "Activities";

        /// <summary>
        /// Every 100 processed rows, the write loop pumps Windows Forms messages so the UI stays
        /// responsive.
        /// </summary>
        const int SDKBUFFER = 100;

        public AWConnection(DAConnectionInfo daConnectionInfo) : base(daConnectionInfo)
        {
        }

        protected override bool _Open()
        {
            // Closes any earlier session first, so reopening never leaves a connection undisposed.
            _Close();
            var info = ((AWConnectionInfo)ConnectionInfo);
            m_Conn = new Connection(info.URL, info.User, info.Password, info.Database);

            return true;
        }

        protected override void _Close()
        {
            if (m_Conn != null)
            {
                m_Conn.Dispose();
                m_Conn = null;
            }
        }

        protected override DataSet _ReadSchema()
        {
            var ds = new DataSet();
            // Constraints are off while four separately built tables are added and keyed.
            ds.EnforceConstraints = false;
            var isReader = IsReader;
            API.ContactCalls.Resolve().BuildSchema(m_Conn, isReader, ds, TableContacts);
            API.GroupCalls.Resolve().BuildSchema(m_Conn, isReader, ds, TableGroups);
            API.HistoryCalls.Resolve().BuildSchema(m_Conn, isReader, ds, TableHistory);
            API.NotesCalls.Resolve().BuildSchema(m_Conn, isReader, ds, TableNotes);

            // Each built table must contain an "Id" column; otherwise Columns["Id"] gives null for
            // the key.
            DASchema.BuildPrimaryKey(new DataColumn[] { ds.Tables[TableContacts].Columns["Id"] });
            DASchema.BuildPrimaryKey(new DataColumn[] { ds.Tables[TableGroups].Columns["Id"] });
            DASchema.BuildPrimaryKey(new DataColumn[] { ds.Tables[TableHistory].Columns["Id"] });
            DASchema.BuildPrimaryKey(new DataColumn[] { ds.Tables[TableNotes].Columns["Id"] });

            return ds;
        }

        protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
        {
            var license = License.Current;
            var licMode = license.Mode;
            // Trial and Unlicensed licence modes unlock every table no matter what tier they
            // report.
            var unlocked = (licMode == LicenseMode.Trial || licMode == LicenseMode.Unlicensed);
            // Contacts need at least Basic and the other three tables need Standard, so a Basic
            // license gets only Contacts.
            var allowMode = unlocked || licMode >= LicenseMode.Basic;
            var allowGroups = unlocked || licMode >= LicenseMode.Standard;
            var allowHistory = unlocked || licMode >= LicenseMode.Standard;
            var allowNotes = unlocked || licMode >= LicenseMode.Standard;

            List<DataTable> dts = new List<DataTable>();
            if (allowMode)
                dts.Add(dsSchema.Tables[TableContacts]);
            if (allowGroups)
                dts.Add(dsSchema.Tables[TableGroups]);
            if (allowHistory)
                dts.Add(dsSchema.Tables[TableHistory]);
            if (allowNotes)
                dts.Add(dsSchema.Tables[TableNotes]);
            return dts;
        }

        protected override void _ReadTable(DataTable dt, List<string> columns)
        {
            APICalls entityCalls = null;
            APICalls exCalls = null;
            // A table name not listed here leaves entityCalls null, and nothing is read.
            switch (dt.TableName)
            {
                case TableContacts: entityCalls = API.ContactCalls.Resolve(); break;
                case TableGroups: entityCalls = API.GroupCalls.Resolve(); break;
                case TableHistory: entityCalls = API.HistoryCalls.Resolve(); break;
                // Notes are read through NotesReaderCalls, while the schema and writes use
                // NotesCalls.
                case TableNotes: entityCalls = API.NotesReaderCalls.Resolve(); break;
            }

            if (entityCalls != null)
            {
                var list = entityCalls.Select(m_Conn, null, null);
                if (list != null)
                {
                    if (exCalls != null)
                    {
                        ArrayList al = new ArrayList();
                        foreach (var obj in list)
                            al.Add(obj);
                        list = exCalls.Select(m_Conn, null, null);
                        if (list != null)
                        {
                            foreach (var obj in list)
                                al.Add(obj);
                        }
                        list = al;
                    }

                    // Each entity is passed to FillRow with no existing row, along with the target
                    // table and the requested columns.
                    foreach (var obj in list)
                        entityCalls.FillRow(obj, null, dt, columns);
                }
            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
        {
            APICalls entityCalls = null;
            switch (dt.TableName)
            {
                case TableContacts: entityCalls = API.ContactCalls.Resolve(); break;
                case TableGroups: entityCalls = API.GroupCalls.Resolve(); break;
                case TableHistory: entityCalls = API.HistoryCalls.Resolve(); break;
                case TableNotes: entityCalls = API.NotesCalls.Resolve(); break;
            }

            if (entityCalls != null)
                WriteEntityTable(dt, columns, entityCalls);
        }

        void WriteEntityTable(DataTable dt, List<string> columns, APICalls entityCalls)
        {
            // Unchanged rows are left out of the view, and deleted rows stay visible through it.
            var dv = new DataView(
                dt,
                "", "",
                DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent
            );
            int progress = 0;
            foreach (DataRowView drv in dv)
            {
                try
                {
                    var dr = drv.Row;
                    DataRowAssistant ra = dr;
                    // A deleted DataRow's fields cannot be read directly, so the Id of a deleted
                    // row is read through the row view.
                    DataRowAssistant rv = (DataRowAssistant)drv;
                    if (dr.RowState == DataRowState.Unchanged)
                        continue;
                    else if (dr.RowState == DataRowState.Deleted)
                    {
                        var id = (string)rv["Id"];
                        entityCalls.Delete(m_Conn, id);
                    }
                    else
                    {
                        object entity = null;
                        // FillEntity starts from null and returns the entity built from the row's
                        // columns.
                        entity = entityCalls.FillEntity(dr, entity, columns);
                        // Modified rows go out as PUT using the entity's Id. Added rows go out as
                        // POST, and Create clears the Id first.
                        if (dr.RowState == DataRowState.Modified)
                            entityCalls.Update(m_Conn, entity);
                        else
                            entityCalls.Create(m_Conn, entity);
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                // Rows skipped by continue are not counted, so DoEvents runs after the 100th,
                // 200th, and so on processed row.
                ++progress;
                if (progress % SDKBUFFER == 0)
                    Application.DoEvents();
            }
        }
    }
}
