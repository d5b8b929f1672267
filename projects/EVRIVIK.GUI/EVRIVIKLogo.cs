using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using EVRIVIK.Reflection;

namespace EVRIVIK.GUI
{
	public class EVRIVIKLogo : UserControl
	{
		private IContainer components;
    private PictureBox pictureBox1;
    private Label lblCopyright;
    private Label lbCaption;
    private Label lbVersion;
    /// <summary>
    /// Default caption, shown whenever the Caption override is empty.
    /// </summary>
    private string m_Caption = "EVRIVIK Application Blocks Library";
    private string m_Version = "";
		/// <summary>
		/// An empty override string means the loaded or default value is shown instead.
		/// </summary>
		private string m_VersionOverride = "";
    private string m_CaptionOverride = "";
		private string m_YearOverride = "";
    private bool m_PoweredBy = true;
    private bool m_SupplementalTo = true;

		public EVRIVIKLogo()
		{
			InitializeComponent();
			// Must follow InitializeComponent, because UpdateLabel writes to the labels created
			// there.
			UpdateLabel();
		}

    public bool UsePoweredBy
    {
      get { return m_PoweredBy; }
      set { m_PoweredBy = value; UpdateLabel(); }
    }

    public bool UseSupplementalTo
    {
      get { return m_SupplementalTo; }
      set { m_SupplementalTo = value; UpdateLabel(); }
    }

    public string Caption
    {
      // Returns only the override, so it reads empty while the default caption is on screen.
      get { return m_CaptionOverride; }
      set { m_CaptionOverride = value; UpdateLabel(); }
    }

    public string Version
    {
      get { return m_VersionOverride; }
      set { m_VersionOverride = value; UpdateLabel(); }
    }

    private void UpdateLabel()
    {
      string sp1 = m_SupplementalTo ? "is supplemental to " : "";
      string pb2 = m_PoweredBy ? "is powered by " : "";
      if (m_SupplementalTo && m_PoweredBy)
      {
        // Joins the two phrases when both flags are set, giving "is supplemental to and is powered
        // by ".
        pb2 = "and " + pb2;
      }
      string thistool = (m_SupplementalTo || m_PoweredBy) ? "This tool " : "";
      string dot = (m_SupplementalTo || m_PoweredBy) ? "." : "";
      // Example: with both flags set, the caption reads "This tool is supplemental to and is
      // powered by EVRIVIK Application Blocks Library." With neither flag, it shows just the
      // caption with no period. An empty Caption falls back to the default text.
      lbCaption.Text = String.Format("{0}{1}{2}{3}{4}", thistool, sp1, pb2, m_CaptionOverride.Length > 0 ? m_CaptionOverride : m_Caption, dot);
      EVRIVIK.Reflection.Version srloader = EVRIVIK.Reflection.Version.Load(typeof(EVRIVIK.Reflection.Version));
			if (srloader != null)
			{
				this.m_Version = srloader.PublicReleasePadded;
				// A non-empty Version override replaces the padded release string.
				this.lbVersion.Text = (this.m_VersionOverride.Length > 0) ? this.m_VersionOverride : this.m_Version;
				lblCopyright.Text = srloader.Copyright;
			}
		}

    private void pictureBox1_Click(object sender, EventArgs e)
    {
      // Starts the address through the shell, so whatever default handler is registered for it
      // opens.
      System.Diagnostics.Process.Start("http://www.vendor.example");
    }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EVRIVIKLogo));
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.lblCopyright = new System.Windows.Forms.Label();
      this.lbCaption = new System.Windows.Forms.Label();
      this.lbVersion = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      this.SuspendLayout();
      // 
      // pictureBox1
      // 
      this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Hand;
      this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
      this.pictureBox1.Location = new System.Drawing.Point(0, 0);
      this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(97, 37);
      this.pictureBox1.TabIndex = 0;
      this.pictureBox1.TabStop = false;
      this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
      // 
      // lblCopyright
      // 
      this.lblCopyright.Location = new System.Drawing.Point(100, 17);
      this.lblCopyright.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
      this.lblCopyright.Name = "lblCopyright";
      this.lblCopyright.Size = new System.Drawing.Size(192, 18);
      this.lblCopyright.TabIndex = 1;
      this.lblCopyright.Text = "(c) Contoso Labs, Inc. 2004 - 2024";
      // 
      // lbCaption
      // 
      this.lbCaption.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.lbCaption.Location = new System.Drawing.Point(97, 1);
      this.lbCaption.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
      this.lbCaption.Name = "lbCaption";
      this.lbCaption.Size = new System.Drawing.Size(381, 16);
      this.lbCaption.TabIndex = 3;
      // 
      // lbVersion
      // 
      this.lbVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.lbVersion.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lbVersion.Location = new System.Drawing.Point(292, 16);
      this.lbVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
      this.lbVersion.Name = "lbVersion";
      this.lbVersion.Size = new System.Drawing.Size(182, 19);
      this.lbVersion.TabIndex = 4;
      this.lbVersion.Text = "0400.2024.0119.7777";
      this.lbVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // EVRIVIKLogo
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.lbVersion);
      this.Controls.Add(this.lbCaption);
      this.Controls.Add(this.lblCopyright);
      this.Controls.Add(this.pictureBox1);
      this.Margin = new System.Windows.Forms.Padding(4);
      this.Name = "EVRIVIKLogo";
      this.Size = new System.Drawing.Size(478, 40);
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      this.ResumeLayout(false);

		}
		#endregion
	}
}
