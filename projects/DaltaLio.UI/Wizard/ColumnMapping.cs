using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using EVRIVIK.GUI.DevExpressEx;

using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Rules;

namespace DaltaLio.UI.Wizard
{
    /// <summary>
    /// The column mapping of one destination table: a row per destination column (from
    /// DefinitionManager) whose source column and key flag are edited in the grid. Edits stay in
    /// the rows, and IsDirty is set, until ApplyMapping writes them back to the table mapping.
    /// </summary>
    public class ColumnMapping : UserControl
    {
        private TableMapping m_CurrentMapping;
        private List<DefinitionManager.MappingInfo> m_Rows;

        private DevExpress.XtraEditors.GroupControl grpColumns;
        private DataGridView grdColumns;
        private DataGridViewComboBoxColumn colSource;
        private DevExpress.XtraEditors.SimpleButton cmdAutoMatch;
        private DevExpress.XtraEditors.SimpleButton cmdLoadMapping;

        public ColumnMapping()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting it shows the mapping's rows; null clears the grid.
        /// </summary>
        public TableMapping CurrentMapping
        {
            get { return m_CurrentMapping; }
            set
            {
                m_CurrentMapping = value;
                LoadRows(false);
            }
        }

        public bool IsDirty { get; set; }

        /// <summary>
        /// The source table of the current mapping; setting it assigns the table to the mapping and
        /// offers its columns.
        /// </summary>
        public string SourceTableName
        {
            get { return m_CurrentMapping == null ? "" : m_CurrentMapping.SourceTableName; }
            set
            {
                if (m_CurrentMapping != null && value.Length > 0)
                {
                    m_CurrentMapping.AssignSourceTable(value);
                    LoadRows(false);
                }
            }
        }

        /// <summary>
        /// Writes the edited rows back to the current mapping.
        /// </summary>
        public void ApplyMapping()
        {
            if (IsDirty && m_CurrentMapping != null)
                DefinitionManager.ApplyTableMapping(m_CurrentMapping, m_Rows);
            IsDirty = false;
        }

        private void LoadRows(bool bNewMapping)
        {
            colSource.Items.Clear();
            colSource.Items.Add(DefinitionManager.SkipColumn);
            if (m_CurrentMapping != null && m_CurrentMapping.SourceTableName.Length > 0)
            {
                foreach (DataColumn column in m_CurrentMapping.SourceTable.Columns)
                    colSource.Items.Add(column.ColumnName);
            }
            m_Rows = DefinitionManager.LoadTableMapping(m_CurrentMapping, bNewMapping);
            grdColumns.DataSource = m_Rows == null ? null : new BindingSource(m_Rows, null);
            IsDirty = bNewMapping;
        }

        /// <summary>
        /// Maps the destination columns to the source columns of matching names, from scratch.
        /// </summary>
        public void AutoMatch()
        {
            ApplyMapping();
            TableMapping.AutoMatch(m_CurrentMapping, true);
            LoadRows(false);
        }

        /// <summary>
        /// Takes over, from a saved mapping, the rules whose source column the current source
        /// still has.
        /// </summary>
        public void LoadMapping(string strMappingsName)
        {
            Definition definition = m_CurrentMapping.Definition;
            LoadResult result = ProfileFactory.Instance.LoadMappings(strMappingsName, definition.Target, definition.Source);
            TableMapping tmOld = result.Mappings == null ? null : result.Mappings.Definition[m_CurrentMapping.TargetTableName];
            if (tmOld == null)
            {
                MessageBoxEx.Show(FindForm(), "The mapping " + strMappingsName + " has no columns for this table.", MessageBoxIcon.Exclamation);
                return;
            }
            m_CurrentMapping.ResetFieldMapping();
            DefinitionManager.TryMapping(m_CurrentMapping, tmOld);
            LoadRows(true);
        }

        private void cmdAutoMatch_Click(object sender, EventArgs e)
        {
            AutoMatch();
        }

        private void cmdLoadMapping_Click(object sender, EventArgs e)
        {
            using (MappingList dlg = new MappingList())
            {
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                    LoadMapping(dlg.ProfileName);
            }
        }

        private void grdColumns_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            IsDirty = true;
        }

        private void grdColumns_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Check boxes and lists commit at once, so their change is seen without leaving the cell.
            if (grdColumns.IsCurrentCellDirty)
                grdColumns.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void InitializeComponent()
        {
            this.grpColumns = new DevExpress.XtraEditors.GroupControl();
            this.grdColumns = new DataGridView();
            this.colSource = new DataGridViewComboBoxColumn();
            this.cmdAutoMatch = new DevExpress.XtraEditors.SimpleButton();
            this.cmdLoadMapping = new DevExpress.XtraEditors.SimpleButton();
            this.grpColumns.SuspendLayout();
            this.SuspendLayout();
            this.grpColumns.Controls.Add(this.grdColumns);
            this.grpColumns.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grpColumns.Location = new System.Drawing.Point(0, 0);
            this.grpColumns.Size = new System.Drawing.Size(560, 364);
            this.grpColumns.Text = "COLUMN MAPPING";
            this.grdColumns.AllowUserToAddRows = false;
            this.grdColumns.AllowUserToDeleteRows = false;
            this.grdColumns.AutoGenerateColumns = false;
            this.grdColumns.Dock = DockStyle.Fill;
            this.grdColumns.Name = "grdColumns";
            this.grdColumns.RowHeadersVisible = false;
            this.grdColumns.Columns.Add(new DataGridViewImageColumn() { DataPropertyName = "RequiredStatusImage", HeaderText = "", Width = 24 });
            this.grdColumns.Columns.Add(new DataGridViewImageColumn() { DataPropertyName = "StatusImage", HeaderText = "", Width = 24 });
            this.grdColumns.Columns.Add(new DataGridViewCheckBoxColumn() { DataPropertyName = "Key", HeaderText = "Key", Width = 40 });
            this.grdColumns.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "TargetColumnCaption", HeaderText = "Destination", ReadOnly = true, Width = 170 });
            this.colSource.DataPropertyName = "SourceColumnName";
            this.colSource.HeaderText = "Source";
            this.colSource.Width = 170;
            this.grdColumns.Columns.Add(this.colSource);
            this.grdColumns.Columns.Add(new DataGridViewTextBoxColumn() { DataPropertyName = "TargetDataType", HeaderText = "Type", ReadOnly = true, Width = 90 });
            this.grdColumns.CellValueChanged += new DataGridViewCellEventHandler(this.grdColumns_CellValueChanged);
            this.grdColumns.CurrentCellDirtyStateChanged += new EventHandler(this.grdColumns_CurrentCellDirtyStateChanged);
            this.cmdAutoMatch.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmdAutoMatch.Location = new System.Drawing.Point(290, 372);
            this.cmdAutoMatch.Size = new System.Drawing.Size(128, 26);
            this.cmdAutoMatch.Text = "&Auto Match";
            this.cmdAutoMatch.Click += new EventHandler(this.cmdAutoMatch_Click);
            this.cmdLoadMapping.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cmdLoadMapping.Location = new System.Drawing.Point(428, 372);
            this.cmdLoadMapping.Size = new System.Drawing.Size(128, 26);
            this.cmdLoadMapping.Text = "&Load Mapping...";
            this.cmdLoadMapping.Click += new EventHandler(this.cmdLoadMapping_Click);
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.grpColumns);
            this.Controls.Add(this.cmdAutoMatch);
            this.Controls.Add(this.cmdLoadMapping);
            this.Name = "ColumnMapping";
            this.Size = new System.Drawing.Size(560, 402);
            this.grpColumns.ResumeLayout(true);
            this.ResumeLayout(false);
        }
    }
}
