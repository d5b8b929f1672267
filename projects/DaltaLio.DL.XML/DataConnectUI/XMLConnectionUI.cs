/*
 * Holds the XML file path for a connection: it loads the path from an XMLConnectionInfo, builds a
 * new one from it, and checks it before use. The user can type the path or pick it in a dialog
 * opened by the edit button, a double-click or the Return key. Validation runs the base check
 * first, then rejects undefined and FTP protocols, then applies reader or writer rules from the
 * provider's capabilities.
 */
using System;
using System.Windows.Forms;
using System.IO;
using EVRIVIK.Net.Internet;
using DaltaLio.DL.XML.DataAccess;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.XML;
using DaltaLio.DL.DataConnectUI;
using EVRIVIK.Common;

namespace DaltaLio.DL.XML.DataConnectUI
{
    public partial class XMLConnectionUI : DAConnectionUI
    {
        public XMLConnectionUI()
        {
            InitializeComponent();
        }

        public string FilePath
        {
            get { return txtFilePath.Text.ToEmptyIfBlank(); }
            set { txtFilePath.Text = value; }
        }

        protected override void _Initialize(DAConnectionInfo daInfo)
        {

            // A direct cast, so any other DAConnectionInfo subtype throws InvalidCastException,
            // and a null argument fails on the next line.
            XMLConnectionInfo pInfo = (XMLConnectionInfo)daInfo;

            FilePath = pInfo.FileName;
        }

        protected override DAConnectionInfo _GetConnectionInfo()
        {
            return new XMLConnectionInfo()
            {
                FileName = FilePath
            };
        }

        public override void Reset()
        {
            // The base reset runs first, then the path is cleared.
            base.Reset();

            FilePath = "";
        }

        private void txtFilePath_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {

            SelectFile();

        }

        private void txtFilePath_DoubleClick(object sender, EventArgs e)
        {
            SelectFile();
        }

        private void txtFilePath_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                SelectFile();
        }



        private void txtFilePath_EditValueChanged(object sender, EventArgs e)
        {

        }

        public override bool Validate(ref string strError)
        {

            if (!base.Validate(ref strError))
            {
                // Focus moves to the path box so the user can correct it.
                txtFilePath.Focus();
                return false;
            }

            NetFile file = new NetFile(txtFilePath.Text);

            if (file.Protocol == NetFile.AccessProtocol.Undefined)
            {
                strError = "Unknown or unsupported protocol.";
                return false;
            }

            if (file.Protocol == NetFile.AccessProtocol.FTP)
            {
                strError = "FTP URL is not supported.";
                return false;
            }

            //Check path if not a web url
            if (Provider.ProviderCapabilities.IsReader)
            {

                // For a reader, only non-web paths are checked on disk; a web URL passes without
                // any existence check.
                if (file.Protocol != NetFile.AccessProtocol.Web)
                {
                    if (!new FileInfo(txtFilePath.Text).Exists)
                    {
                        strError = "File does not exist.";
                        return false;
                    }
                }

            }

            else if (Provider.ProviderCapabilities.IsWriter)
            { 
                
                // Reached only when the provider is not a reader, so a provider flagged as both
                // reader and writer gets the reader rules and may use a web URL.
                if (file.Protocol == NetFile.AccessProtocol.Web)
                {
                    strError = "Web URL is not allowed as a target path.";
                    return false;
                }
            }


            return true;
        }

        private void SelectFile()
        {

            // Non-reader providers get the save dialog, whose default extension is xml; readers
            // get the open dialog.
            FileDialog fileDialog = !Provider.ProviderCapabilities.IsReader ? (FileDialog)this.dlgSaveFile : this.dlgOpenFile;

            // Cancelling, or an empty file name, leaves the current path unchanged.
            if ((fileDialog.ShowDialog() == DialogResult.OK) && (fileDialog.FileName.Length > 0))
            {
                txtFilePath.Text = fileDialog.FileName;
            }
        }

    }
}
