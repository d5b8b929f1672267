/*
 * Connects the data-access framework's table model to the API. Opening creates an API Connection
 * from the stored keys, the schema holds one DataTable per entity handler, and reads and writes
 * dispatch by table name to the matching APICalls handler. A reader connection exposes open and
 * completed activities as two tables, and a writer connection one combined Activities table.
 * Writes walk added, modified and deleted rows and send one POST, PUT or DELETE per row. Schema,
 * read and write calls all use the m_Conn that _Open sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using EVRIVIK.Common;
using EVRIVIK.Net;
using EVRIVIK.DataAccess;

using DaltaLio.Support;
using DaltaLio.DL;
using DaltaLio.DL.DataAccess;

using DaltaLio.DL.AE.API;

namespace DaltaLio.DL.AE.DataAccess
{
	public class AEConnection : DAConnection
	{
		private const string TableGroups = "Groups";
		private const string TableContacts = "Contacts";
		/// <summary>
		/// These table names are what users see and what the read and write switches match on;
		/// every activity table maps to the Interactions endpoint.
		/// </summary>
		private const string TableInteractions = "Activities";
		private const string TableOpenInteractions = "Open Activities";
		private const string TableCompletedInteractions = "Completed Activities";

		private Connection m_Conn = null;


		/// <summary>
		/// After each block of this many rows written, the UI message loop is pumped once.
		/// </summary>
		const int SDKBUFFER = 100;

		public AEConnection(DAConnectionInfo daConnectionInfo)
			: base(daConnectionInfo)
		{

		}

		protected override bool _Open()
		{
			// Closing first disposes any earlier API connection, so reopening leaves none behind.
			_Close();

			AEConnectionInfo ConnInfo = (AEConnectionInfo)(this.ConnectionInfo);
			m_Conn = new Connection(ConnInfo.APIKey, ConnInfo.DevKey);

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
			DataSet ds = new DataSet();
			ds.EnforceConstraints = false;

			// Contacts and Groups exist for readers and writers alike, and the names passed here
			// become the table names the other methods switch on.
			ContactCalls.Resolve().BuildSchema(m_Conn, ds, TableContacts);
			GroupCalls.Resolve().BuildSchema(m_Conn, ds, TableGroups);

			DASchema.BuildPrimaryKey(ds.Tables[TableContacts].Columns["Id"]);
			DASchema.BuildPrimaryKey(ds.Tables[TableGroups].Columns["Id"]);

			// A reader gets Open and Completed Activities as two tables built from the same
			// interaction schema, and a writer gets one Activities table; with neither flag set
			// there is no activity table.
			if (IsReader)
			{
				InteractionCalls.Resolve().BuildSchema(m_Conn, ds, TableOpenInteractions);
				InteractionCalls.Resolve().BuildSchema(m_Conn, ds, TableCompletedInteractions);

				DASchema.BuildPrimaryKey(ds.Tables[TableOpenInteractions].Columns["Id"]);
				DASchema.BuildPrimaryKey(ds.Tables[TableCompletedInteractions].Columns["Id"]);
			}
			else if (IsWriter)
			{
				InteractionCalls.Resolve().BuildSchema(m_Conn, ds, TableInteractions);
				DASchema.BuildPrimaryKey(ds.Tables[TableInteractions].Columns["Id"]);
			}

			return ds;
		}

		protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
		{
			// Contacts are always listed first; activities and groups follow only under the
			// Enterprise or Evaluation modes or a mode at or above Standard.
			LicenseMode af = License.Current.Mode;

			// Example: Standard mode on a reader gives Contacts, Open Activities, Completed
			// Activities and Groups, while a mode below Standard other than Enterprise or
			// Evaluation gives Contacts only.
			bool bNoLimit = (af == LicenseMode.Enterprise) || (af == LicenseMode.Evaluation);

			bool bRead = true;
			bool bWriteActivity = bNoLimit || (af >= LicenseMode.Standard);
			bool bWriteGroup = bNoLimit || (af >= LicenseMode.Standard);

			List<DataTable> lst = new List<DataTable>();

			if (bRead)
				lst.Add(dsSchema.Tables[TableContacts]);

			if (bWriteActivity)
			{
				if (IsReader)
				{
					lst.Add(dsSchema.Tables[TableOpenInteractions]);
					lst.Add(dsSchema.Tables[TableCompletedInteractions]);
				}
				else if (IsWriter)
				{
					lst.Add(dsSchema.Tables[TableInteractions]);
				}
			}

			if (bWriteGroup)
				lst.Add(dsSchema.Tables[TableGroups]);

			return lst;
		}

		protected override void _ReadTable(DataTable dt, List<string> columns)
		{
			APICalls TableCalls = null;
			APICalls CompltedCalls = null;

			// An unknown table name leaves TableCalls null, and that table is left unfilled.
			switch (dt.TableName)
			{
				case TableContacts:
					TableCalls = ContactCalls.Resolve();
					break;
				case TableInteractions:
					TableCalls = InteractionCalls.Resolve();
					// For the combined Activities table, results of the plain interaction select
					// and the completed select are concatenated in that order.
					CompltedCalls = CompletedInteractionCalls.Resolve();
					break;
				case TableOpenInteractions:
					TableCalls = InteractionCalls.Resolve();
					break;
				case TableCompletedInteractions:
					TableCalls = CompletedInteractionCalls.Resolve();
					break;
				case TableGroups:
					TableCalls = GroupCalls.Resolve();
					break;
				default:
					break;
			}

			if (TableCalls != null)
			{
				IList lstEntities = TableCalls.Select(m_Conn, null, null);

                // When the first select returns null, nothing is added even for the combined
                // table, because the completed select runs only inside this branch.
                if (lstEntities != null)
                {
					if (CompltedCalls != null)
					{
						ArrayList lstAggregate = new ArrayList();

						foreach (object o in lstEntities)
							lstAggregate.Add(o);

						lstEntities = CompltedCalls.Select(m_Conn, null, null);

						if (lstEntities != null)
						{
							foreach (object o in lstEntities)
							{
								lstAggregate.Add(o);
							}
						}

						lstEntities = lstAggregate;

					}

					// Either we didn't need to make multiple calls, or made them and combined
					foreach (object o in lstEntities)
                    {
                        // Fill row
                        TableCalls.FillRow(o, null, dt, columns);
                    }
                }

            }
        }

        protected override void _WriteTable(DataTable dt, List<string> columns)
		{
            APICalls TableCalls = null;

            switch (dt.TableName)
            {
                case TableContacts:
                    TableCalls = ContactCalls.Resolve();
                    break;
                case TableInteractions:
                // All three activity table names write through the same Interactions handler.
                case TableCompletedInteractions:
                case TableOpenInteractions:
					TableCalls = InteractionCalls.Resolve();
                    break;
                case TableGroups:
                    TableCalls = GroupCalls.Resolve();
                    break;
                default:
                    break;
            }

            if (TableCalls != null)
            {
                WriteEntityTable(dt, columns, TableCalls);
            }
        }


		/// <summary>
		/// The view holds only added, deleted and modified rows, and the Unchanged check skips any
		/// others. A deleted row sends a DELETE using the Id read from the row. Any other row is
		/// rebuilt into an entity and then sent as a PUT if Modified or as a POST, with its Id
		/// cleared, if Added.
		/// </summary>
		private void WriteEntityTable(DataTable dt, List<string> columns, APICalls entityCalls)
		{
			DataView dv = new DataView(dt, "", "", 
									DataViewRowState.Added
								  | DataViewRowState.Deleted
								  | DataViewRowState.ModifiedCurrent);

			int iLoop = 0;

			foreach (DataRowView drv in dv)
			{
				try
				{
					DataRow dr = drv.Row;
					DataRowAssistant dra = drv;

					if (dr.RowState == DataRowState.Unchanged)
					{
						continue;
					}

					if (dr.RowState == DataRowState.Deleted)
					{
						string strRowID = dra["Id"];
						entityCalls.Delete(m_Conn, strRowID);
					}
					else
					{
						object entity = null;

						// Rebuild class based on Data Row
						entity = entityCalls.FillEntity(dr, entity, columns);

						if (dr.RowState == DataRowState.Modified)
						{
							entityCalls.Update(m_Conn, entity);
						}
						else
						{
							entityCalls.Create(m_Conn, entity);
						}
					}
				}
				catch (Exception)
				{
					throw;
				}

				iLoop++;
				// Example: 250 processed rows pump the message loop after the 100th and the 200th.
				if ((iLoop % SDKBUFFER) == 0)
				{
					Application.DoEvents();
				}
			}
		}
	}
}
