/*
 * Represents one cell, a column of a DataRow or DataRowView, whose content is resolved on demand
 * into the value, null and blank flags that ValueAssistant works with. Constructors given an
 * ordinal or name look the column up in the row's table; an unknown name leaves the column null,
 * and the cell then resolves as null. Clones share the same row and column references.
 */
namespace EVRIVIK.DataAccess {
	using System;
	using System.Data;
	using EVRIVIK.Common;
	using EVRIVIK.Instrumentation;

	/// <summary>
	/// ValueAssistant tailored to working with DataRows and DataRowViews
	/// </summary>
	[Serializable]
	public class DataRowValue : ValueAssistant, ICloneable {
		public static DataRowValue Get(DataRow dr, int iCol) { return new DataRowValue(dr, iCol); }
		public static DataRowValue Get(DataRow dr, string strCol) { return new DataRowValue(dr, strCol); }
		public static DataRowValue Get(DataRow dr, DataColumn dc) { return new DataRowValue(dr, dc); }

		public DataRowValue(DataRow dr, int iCol) : this(dr, dr.Table.Columns[iCol]) { }

		public DataRowValue(DataRow dr, string strCol) : this(dr, dr.Table.Columns[strCol]) { }

		public DataRowValue(DataRow dr, DataColumn dc) {
			this.m_dr = dr;
			this.m_dc = dc;
		}

		public DataRowValue(DataRowView drv, int iCol) : this(drv, drv.Row.Table.Columns[iCol]) { }

		public DataRowValue(DataRowView drv, string strCol) : this(drv, drv.Row.Table.Columns[strCol]) { }

		public DataRowValue(DataRowView drv, DataColumn dc) {
			this.m_drv = drv;
			this.m_dc = dc;
		}

		DataRowView m_drv;
		DataRow m_dr;
		DataColumn m_dc;

		protected override void Resolve(out object val, out bool isNull, out bool isBlank) {
			// The grouping is (no row and no view) or no column, and either case resolves like a
			// null value.
			if ((m_drv == null) && (m_dr == null) || m_dc == null) { ObjectValue.Resolve(null, out val, out isNull, out isBlank); }
			else {
				// A view is read by the column's ordinal, a bare row by the column itself.
				object o = (m_drv != null) ? m_drv[m_dc.Ordinal] : m_dr[m_dc];
				ObjectValue.Resolve(o, out val, out isNull, out isBlank);
			}
		}
		public DataRow Row { get { return (m_drv != null) ? m_drv.Row : m_dr; } }
		public DataColumn Colunm { get { return m_dc; } }

		public DataRowValue Clone() { return ((m_drv != null) ? new DataRowValue(m_drv, m_dc) : new DataRowValue(m_dr, m_dc)); }
		object ICloneable.Clone() { return ((m_drv != null) ? new DataRowValue(m_drv, m_dc) : new DataRowValue(m_dr, m_dc)); }
	}
}
