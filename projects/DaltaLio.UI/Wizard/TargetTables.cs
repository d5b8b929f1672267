using System;
using System.Data;
using System.Windows.Forms;

using DaltaLio.Engine.Rules;

namespace DaltaLio.UI.Wizard
{
    /// <summary>
    /// The destination's tables, of which the column mapping shows the selected one.
    /// </summary>
    public class TargetTables : UserControl
    {
        private DevExpress.XtraEditors.GroupControl grpTables;
        private ListBox lstTables;

        public event EventHandler SelectedTableChanged;

        public TargetTables()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empty while no table is selected.
        /// </summary>
        public string SelectedTable
        {
            get { return lstTables.SelectedItem == null ? "" : (string)lstTables.SelectedItem; }
        }

        /// <summary>
        /// Lists the destination's tables in the order the destination writes them and selects
        /// the first.
        /// </summary>
        public void LoadTables(Definition definition)
        {
            lstTables.Items.Clear();
            foreach (DataTable table in definition.Target.OrderOfTables())
            {
                lstTables.Items.Add(table.TableName);
            }
            if (lstTables.Items.Count > 0)
                lstTables.SelectedIndex = 0;
        }

        private void lstTables_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (SelectedTableChanged != null)
                SelectedTableChanged(this, e);
        }

        private void InitializeComponent()
        {
            this.grpTables = new DevExpress.XtraEditors.GroupControl();
            this.lstTables = new ListBox();
            this.grpTables.SuspendLayout();
            this.SuspendLayout();
            this.grpTables.Controls.Add(this.lstTables);
            this.grpTables.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.grpTables.Size = new System.Drawing.Size(179, 402);
            this.grpTables.Text = "DESTINATION TABLES";
            this.lstTables.Dock = DockStyle.Fill;
            this.lstTables.Name = "lstTables";
            this.lstTables.SelectedIndexChanged += new EventHandler(this.lstTables_SelectedIndexChanged);
            this.AutoScaleMode = AutoScaleMode.None;
            this.Controls.Add(this.grpTables);
            this.Name = "TargetTables";
            this.Size = new System.Drawing.Size(179, 402);
            this.grpTables.ResumeLayout(true);
            this.ResumeLayout(false);
        }
    }
}
