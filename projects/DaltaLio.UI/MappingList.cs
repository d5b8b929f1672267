/*
 * Shows a list loaded in Mapping mode and lets the user pick one entry. The OK button is enabled
 * only while the list reports a selected row, and the caller reads the chosen name through
 * ProfileName after the dialog hides.
 */
using System;
using System.Windows.Forms;

using EVRIVIK.Common;

namespace DaltaLio.UI
{
    public partial class MappingList : Form
    {
        private string m_strProfileName = string.Empty;

        public MappingList()
        {
            InitializeComponent();
            cmbOK.Enabled = false;
            lstMappings.LoadData(ProfileMappingList.ListType.Mapping);
            // Starts as Cancel, so the result stays Cancel unless OK is clicked with a row
            // selected.
            DialogResult = DialogResult.Cancel;
        }

        public string ProfileName
        {
            get
            {
                string strName = "";

                // Returns an empty string when nothing is selected.
                if (lstMappings.RowSelected)
                {
                    strName = lstMappings.FileName;
                }

                return strName;
            }
        }

        private void cmbOK_Click(object sender, EventArgs e)
        {
            // check that a profile has been selected
            if (lstMappings.RowSelected)
            {
                DialogResult = DialogResult.OK;
                // Hide keeps the form and its list alive, so the caller can still read
                // ProfileName.
                Hide();
            }
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Hide();
        }

        private void lstMappings_RowSelectionChanged(object sender, LineEventArgs e)
        {
            // Keeps OK in step with the list's selection state.
            cmbOK.Enabled = lstMappings.RowSelected;
        }
    }
}
