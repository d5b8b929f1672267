namespace DaltaLio.UI
{
    partial class VendorLink
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.LinkLabel lnlVendor;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lnlVendor = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // lnlVendor
            // 
            this.lnlVendor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lnlVendor.Location = new System.Drawing.Point(0, 0);
            this.lnlVendor.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lnlVendor.Name = "lnlVendor";
            this.lnlVendor.Padding = new System.Windows.Forms.Padding(7, 6, 7, 6);
            this.lnlVendor.Size = new System.Drawing.Size(135, 31);
            this.lnlVendor.TabIndex = 17;
            this.lnlVendor.TabStop = true;
            this.lnlVendor.Text = "www.vendor-site.example";
            this.lnlVendor.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnlVendor_LinkClicked);
            // 
            // VendorLink
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.lnlVendor);
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.Name = "VendorLink";
            this.Size = new System.Drawing.Size(135, 31);
            this.ResumeLayout(false);
        }
    }
}
