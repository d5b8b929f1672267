/*
 * Provides a DevExpress panel for editing Excel connection settings: a file path and a
 * first-row-as-header check box. _Initialize fills both controls from an MSExcelConnectionInfo,
 * and _GetConnectionInfo builds a new one from them. The file is picked through an open-file
 * dialog whose filter is set from the constructor arguments, opened by the edit button or a
 * double-click.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using EVRIVIK.Common;
using OM = DaltaLio.DL;
using OMD = DaltaLio.DL.DataAccess;
using OMO = DaltaLio.DL.MSOffice.DataAccess;

namespace DaltaLio.DL.MSOffice.DataConnectUI
{
    public partial class MSExcelConnectionUI : OM.DataConnectUI.DAConnectionUI
    {
        public string FilePath
        {
            get { return txtFilePath.Text.ToEmptyIfBlank(); }
            set { txtFilePath.Text = value; }
        }

        public bool FirstRowAsHeader
        {
            get { return chbFirstRowAsHeader.Checked;  }
            set { chbFirstRowAsHeader.Checked = value; }
        }

        protected override void _Initialize(OMD.DAConnectionInfo daInfo)
        {
            // The cast requires an MSExcelConnectionInfo; any other info type throws
            // InvalidCastException.
            OMO.MSExcelConnectionInfo ci = (OMO.MSExcelConnectionInfo)daInfo;

            this.FilePath = ci.FileName;
            this.FirstRowAsHeader = ci.FirstRowAsHeader;
        }

        protected override OMD.DAConnectionInfo _GetConnectionInfo()
        {
            // Returns a new info object on each call, built only from the two controls.
            return new OMO.MSExcelConnectionInfo(FilePath, FirstRowAsHeader);
        }

        public override void Reset()
        {
            base.Reset();

            FilePath = "";
            // True matches the check box's initial value set in InitializeComponent.
            FirstRowAsHeader = true;
        }

        public MSExcelConnectionUI(string desc, string ext)
        {
            InitializeComponent();
            // Replaces the designer filter; for example, desc "Excel" and ext "xlsx" give "Excel
            // (*.xlsx)|*.xlsx".
            SetFilter(desc, ext);
        }
        #region Helpers

        private void txtFilePath_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            SelectFile();
        }

        private void txtFilePath_DoubleClick(object sender, EventArgs e)
        {
            SelectFile();
        }

        private void txtFilePath_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                SelectFile();
            }
        }

        private void SetFilter(string desc, string ext)
        {
            dlgFile.Filter = string.Format("{0} (*.{1})|*.{1}", desc, ext);
        }



        #endregion

        private void txtFilePath_EditValueChanged(object sender, EventArgs e)
        {

        }

        private void cmbDelimList_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// If the base check fails, the path box gets focus; otherwise the raw box text must name
        /// an existing local file, or "Invalid file path." is returned.
        /// </summary>
        public override bool Validate(ref string strError)
        {
            if (!base.Validate(ref strError))
            {
                txtFilePath.Focus();
                return false;
            }

            FileInfo fi = new FileInfo(this.txtFilePath.Text);
            if (!fi.Exists)
            {
                strError = "Invalid file path.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The dialog result is not checked, so the box is set whenever the dialog holds a file
        /// name, which after a cancel can be the name chosen earlier.
        /// </summary>
        private void SelectFile()
        {
            dlgFile.ShowDialog();
            if (dlgFile.FileName.Length > 0)
            {
                txtFilePath.Text = dlgFile.FileName;
            }
        }
    }
}
