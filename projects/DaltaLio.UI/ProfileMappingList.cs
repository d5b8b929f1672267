using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using DevExpress.Data;
using DevExpress.XtraGrid;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

using DaltaLio.Engine.Documents;

namespace DaltaLio.UI
{
    /// <summary>
    /// This control allows the user to view and select from a list of
    /// past Profile or Mappings. The purpose property determines the
    /// type of list the control displays.
    /// </summary>
    public partial class ProfileMappingList : UserControl
    {
        /// <summary>
        /// Set by the RowSelected setter and cleared by RowValue_Changed, which raises
        /// RowSelectionChanged only while this is true.
        /// </summary>
        bool bChanged = false;
        bool bLeave = false;

        public enum ListType
        {
            Profile,
            Mapping
        }

        public event RowSelectionEventHandler RowSelectionChanged;
        public delegate void RowSelectionEventHandler(object sender, LineEventArgs e);

        private ListType m_Purpose;
        private bool m_bRowSelected;

        /// <summary>
        /// This property allows the user to set the purpose of the control. This
        /// allows the user to display either Profiles or Mappings.
        /// </summary>
        public ListType Purpose
        {
            get { return m_Purpose; }
            set { m_Purpose = value; }
        }

        /// <summary>
        /// Setting the same value again raises no event.
        /// </summary>
        public bool RowSelected
        {
            get
            {
                return m_bRowSelected;
            }
            set
            {
                bChanged = (m_bRowSelected != value);
                m_bRowSelected = value;

                if (bChanged)
                {
                    RowValue_Changed(this, new LineEventArgs());
                }
            }
        }

        public string FileName
        {
            get
            {
                if (!m_bRowSelected)
                    return "";
                else
                {
                    // Reads the row whose Use box is checked, falling back to the focused
                    // row. The value is trimmed.
                    for (int i = 0; i < gridView1.RowCount; i++)
                    {
                        object use = gridView1.GetRowCellValue(i, "Use");
                        if (use is bool && (bool)use)
                            return gridView1.GetRowCellValue(i, "Name").ToString().Trim();
                    }
                    return gridView1.GetRowCellValue(gridView1.FocusedRowHandle, "Name").ToString().Trim();
                }
            }
        }

        public ProfileMappingList()
        {
            InitializeComponent();
            // The control subscribes to its own event, so RowValue_Changed runs again whenever the
            // event is raised.
            this.RowSelectionChanged += new RowSelectionEventHandler(this.RowValue_Changed);
            m_bRowSelected = false;
        }

        /// <summary>
        /// This method is the primary method within this class. It sets the
        /// purpose of the control and populates the list with data.
        /// </summary>
        public void LoadData(ListType type)
        {
            ProfileDataSet tbl = null;

            m_Purpose = type;
            // The designer already sorts by Name, so adding this column makes CreationTime a
            // second sort key behind Name.
            DevExpress.XtraGrid.Columns.GridColumn fdCreationTime = gridView1.Columns["CreationTime"];

            switch (m_Purpose)
            {
                case ListType.Profile:
                    {
                        tbl = ProfileFactory.Instance.GetProfileList();
                        break;
                    }
                case ListType.Mapping:
                    {
                        tbl = ProfileFactory.Instance.GetMappingsList();
                        // Mapping lists hide the MappingName column; Profile lists keep it.
                        gridView1.Columns["MappingName"].Visible = false;
                        break;
                    }
            }

            grdProfiles.DataSource = tbl.ProfileList;
            gridView1.PreviewFieldName = "Description";
            gridView1.SortInfo.Add(fdCreationTime, ColumnSortOrder.Ascending);

            // Assigned directly, bypassing the setter, so reloading raises no RowSelectionChanged.
            m_bRowSelected = false;
        }

        /// <summary>
        /// Converts the input table into a List of valid ProfileInfo objects.
        /// </summary>
        private List<ProfileInfo> GetList(ProfileDataSet.ProfileListDataTable tbl)
        {
            List<ProfileInfo> objList = new List<ProfileInfo>();
            ProfileInfo objInfo;

            foreach (ProfileDataSet.ProfileListRow row in tbl.Rows)
            {
                objInfo = new ProfileInfo();

                objInfo.Checked = false;
                objInfo.Name = row.Name;
                objInfo.Description = row.Description;
                objInfo.CreationTime = row.CreationTime;
                objInfo.LastSaveTime = row.LastSaveTime;
                // A typed row throws when a null column is read through its property, so a missing
                // execution time keeps the default.
                if (!row.IsNull("LastExecutionTime"))
                {
                    objInfo.LastExecutionTime = row.LastExecutionTime;
                }
                objInfo.MappingName = row.MappingName;

                objList.Add(objInfo);
            }

            return objList;
        }

        /// <summary>
        /// This event is triggered when the user changes the selection
        /// of the current profile / mapping name.
        /// </summary>
        protected virtual void RowValue_Changed(object sender, LineEventArgs e)
        {
            if (bChanged)
            {
                // Cleared before raising, so the nested call through the self-subscription returns
                // at once.
                bChanged = false;

                e.RowSelected = m_bRowSelected;

                RowSelectionChanged(this, e);
            }
        }

        /// <summary>
        /// Keeps at most one row checked. Checking a box clears Use on every other row. Unchecking
        /// touches no other row and clears RowSelected.
        /// </summary>
        private void chbUse_CheckedChanged(object sender, EventArgs e)
        {
            // make sure that the other checkboxes are not checked...
            DevExpress.XtraEditors.CheckEdit cbx = (DevExpress.XtraEditors.CheckEdit)sender;

            // get the current row ordinal
            int nRow = gridView1.FocusedRowHandle;

            // uncheck all other rows
            if (cbx.Checked)
            {
                for (int i = 0; i < gridView1.RowCount; i++)
                {
                    if (i != nRow)
                    {
                        gridView1.SetRowCellValue(i, "Use", false);
                    }
                }

                gridView1.SetRowCellValue(nRow, "Use", true);
            }

            // Raises RowSelectionChanged only if this changes the selection state.
            this.RowSelected = cbx.Checked;
        }

    }
}
