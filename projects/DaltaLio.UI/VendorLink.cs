/*
 * Wraps a docked link label in a user control that keeps the label's shown text and its click
 * target apart, and a click passes the stored address to Folders.LaunchOnlineResource.
 */
using System.Windows.Forms;
using DaltaLio.Support;

namespace DaltaLio.UI
{
    public partial class VendorLink : UserControl
    {
        // Fields
        private string m_strURLLink = "http://www.vendor-site.example";
        
        // Properties
        public string URLText
        {
            get { return this.lnlVendor.Text; }
            set { this.lnlVendor.Text = value; }
        }

        /// <summary>
        /// Setting this does not change the label text, so set URLText as well when the two should
        /// match.
        /// </summary>
        public string URLLink
        {
            get { return this.m_strURLLink; }
            set { this.m_strURLLink = value; }
        }
        
        // Constructors
        public VendorLink()
        {
            InitializeComponent();
        }
        
        // Methods
        private void lnlVendor_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Folders.LaunchOnlineResource(this.m_strURLLink);
        }
    }
}
