/*
 * A DevExpress panel for editing Zoho connection settings. Each property reads from or writes to
 * its own text box, while the redirect URL has no text box and is kept only in a field.
 * _Initialize copies a ZohoConnectionInfo into the controls, _GetConnectionInfo builds a new one
 * from them, and Reset restores the defaults. The Obtain Token button connects a fresh
 * ZohoAPIEngine with the entered client settings and, if the connect succeeds, copies the
 * resulting permanent token into the token box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DaltaLio.DL.Zoho.Engine.API;
using DevExpress.XtraEditors;
using DaltaLio.DL.DataConnectUI;
using EVRIVIK.Common;
using DaltaLio.DL.Zoho.DataAccess;
using static EVRIVIK.GUI.MessageBoxServices;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho.Engine;
using EVRIVIK.GUI.DevExpressEx;

namespace DaltaLio.DL.Zoho.DataConnectUI
{
   public class ZohoConnectUI : DAConnectionUI
   {
      #region Data Members
      private const string constDefaultAPIName = "DaltaLio Data Connection";
      private const string constDefaultRedirectUrl = "http://www.daltalio.example/zoho/dataconnect";
      /// <summary>
      /// Starts as the default URL and is replaced only by _Initialize or Reset, since no control
      /// edits it.
      /// </summary>
      private string m_RedirectUrl;
      #endregion
      #region Constructors and Destructor
      public ZohoConnectUI()
      {
         InitializeComponent();
         m_RedirectUrl = constDefaultRedirectUrl;
         // txtAPIName is created hidden, so the user cannot see this default; only loaded
         // connection info replaces it.
         APIName = constDefaultAPIName;
      }
      #endregion
      #region Properties
      public string APIName
      {
         get { return txtAPIName.Text.ToEmptyIfBlank(); }
         set { txtAPIName.Text = value; }
      }
      public string ClientID
      {
         get { return txtClientID.Text.ToEmptyIfBlank(); }
         set { txtClientID.Text = value; }
      }
      public string ClientSecret
      {
         get { return txtClientSecret.Text.ToEmptyIfBlank(); }
         set { txtClientSecret.Text = value; }
      }
      public string PermanentToken
      {
         get { return txtToken.Text.ToEmptyIfBlank(); }
         set { txtToken.Text = value; }
      }
      #endregion
      #region Overrrides
      protected override void _Initialize(DAConnectionInfo daInfo)
      {
         var zohoInfo = (ZohoConnectionInfo)daInfo;
         APIName = zohoInfo.APIName;
         ClientID = zohoInfo.ClientID;
         ClientSecret = zohoInfo.ClientSecret;
         PermanentToken = zohoInfo.PermanentToken;
         // Keeps the stored redirect URL so _GetConnectionInfo writes it back unchanged.
         m_RedirectUrl = zohoInfo.RedirectUrl;
      }
      protected override DAConnectionInfo _GetConnectionInfo()
      {
         // An empty token is still passed through; ZohoConnectionInfo.Validate then rejects it
         // with its own message.
         return new ZohoConnectionInfo(APIName, m_RedirectUrl, ClientID, ClientSecret, PermanentToken);
      }
      public override void Reset()
      {
         // The base reset runs first, then these defaults overwrite the Zoho-specific fields.
         base.Reset();
         {
            APIName = constDefaultAPIName;
            m_RedirectUrl = constDefaultRedirectUrl;
            ClientID = "";
            ClientSecret = "";
            PermanentToken = "";
         }
      }
      public override bool Validate(ref string strError)
      {
         if (!base.Validate(ref strError))
         {
            txtAPIName.Focus();
            return false;
         }
         return true;
      }
      #endregion
      #region Event Handlers
      private void cmdGetToken_Click(object sender, EventArgs e)
      {
         // The confirmation appears only when the token box already has text; any answer other
         // than Yes leaves the token as it is.
         if (PermanentToken.IsNotEmpty())
         {
            Question.Confirmation dlgConfirm = new Question.Confirmation();
            dlgConfirm.AddYouAreAboutToStatement("launch the authorization process to obtain a new token");
            dlgConfirm.AddMainStatement("You already have permanent token.\nIf you proceed, this token will be revoked and new token will be issued.");
            dlgConfirm.AddAreYouSureStatement("go to get a new token");
            dlgConfirm.YesInstruction = "you will go through reauthorization process.\nYour current token will be lost.";
            dlgConfirm.NoInstruction = "you will keep your current token.";
            if (MessageBoxEx.Show(this.ParentForm, dlgConfirm.ToString(), "Start Over Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
               return;
         }
         // The credentials carry no permanent token, only the client settings entered in the panel
         // plus the kept redirect URL.
         var creds = new Credentials
         {
            ClientID = ClientID,
            ClientSecret = ClientSecret,
            Name = APIName,
            RedirectUrl = m_RedirectUrl
         };
         // Asks the shared ConnectionPool singleton to disconnect the entry for this client ID
         // before a new engine connects.
         Singleton<ConnectionPool>.Instance.Disconnect(creds.ClientID);
         var Zoho = new ZohoAPIEngine(creds);
         Zoho.Connect();
         // A failed connect returns at once, so the token box keeps its previous text.
         if (Zoho.IsConnected)
            creds = Zoho.Creds;
         else
            return;

         if (Zoho.IsConnected)
            PermanentToken = creds.PermanentToken;
      }
      #endregion
      #region Component Designer generated code
      private System.ComponentModel.IContainer components = null;
      private DevExpress.XtraEditors.LabelControl labelControl1;
      private DevExpress.XtraEditors.TextEdit txtAPIName;
      private DevExpress.XtraEditors.LabelControl labelControl2;
      private DevExpress.XtraEditors.TextEdit txtClientID;
      private DevExpress.XtraEditors.LabelControl labelControl3;
      private DevExpress.XtraEditors.TextEdit txtClientSecret;
      private DevExpress.XtraEditors.LabelControl labelControl4;
      private DevExpress.XtraEditors.TextEdit txtToken;
      private DevExpress.XtraEditors.SimpleButton cmdGetToken;

      /// <summary>
      /// Disposes the designer component container when it exists, then lets the base control
      /// dispose.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// The API name label and box sit below the button at y 123 and 126 and are hidden, so the
      /// panel shows only client ID, client secret, token and the Obtain Token button.
      /// </summary>
      private void InitializeComponent()
      {
         this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
         this.txtAPIName = new DevExpress.XtraEditors.TextEdit();
         this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
         this.txtClientID = new DevExpress.XtraEditors.TextEdit();
         this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
         this.txtClientSecret = new DevExpress.XtraEditors.TextEdit();
         this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
         this.txtToken = new DevExpress.XtraEditors.TextEdit();
         this.cmdGetToken = new DevExpress.XtraEditors.SimpleButton();
         ((System.ComponentModel.ISupportInitialize)(this.txtAPIName.Properties)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtClientID.Properties)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtClientSecret.Properties)).BeginInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtToken.Properties)).BeginInit();
         this.SuspendLayout();
         // 
         // labelControl1
         // 
         this.labelControl1.Location = new System.Drawing.Point(3, 126);
         this.labelControl1.Name = "labelControl1";
         this.labelControl1.Size = new System.Drawing.Size(51, 13);
         this.labelControl1.TabIndex = 17;
         this.labelControl1.Text = "API Name:";
         this.labelControl1.Visible = false;
         // 
         // txtAPIName
         // 
         this.txtAPIName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
         this.txtAPIName.EditValue = "";
         this.txtAPIName.Location = new System.Drawing.Point(88, 123);
         this.txtAPIName.Name = "txtAPIName";
         this.txtAPIName.Properties.LookAndFeel.SkinName = "Blue";
         this.txtAPIName.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
         this.txtAPIName.Size = new System.Drawing.Size(465, 20);
         this.txtAPIName.TabIndex = 16;
         this.txtAPIName.Visible = false;
         // 
         // labelControl2
         // 
         this.labelControl2.Location = new System.Drawing.Point(3, 0);
         this.labelControl2.Name = "labelControl2";
         this.labelControl2.Size = new System.Drawing.Size(45, 13);
         this.labelControl2.TabIndex = 19;
         this.labelControl2.Text = "Client ID:";
         // 
         // txtClientID
         // 
         this.txtClientID.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
         this.txtClientID.Location = new System.Drawing.Point(87, 0);
         this.txtClientID.Name = "txtClientID";
         this.txtClientID.Properties.LookAndFeel.SkinName = "Blue";
         this.txtClientID.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
         this.txtClientID.Size = new System.Drawing.Size(465, 20);
         this.txtClientID.TabIndex = 18;
         // 
         // labelControl3
         // 
         this.labelControl3.Location = new System.Drawing.Point(3, 25);
         this.labelControl3.Name = "labelControl3";
         this.labelControl3.Size = new System.Drawing.Size(65, 13);
         this.labelControl3.TabIndex = 21;
         this.labelControl3.Text = "Client Secret:";
         // 
         // txtClientSecret
         // 
         this.txtClientSecret.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
         this.txtClientSecret.Location = new System.Drawing.Point(87, 25);
         this.txtClientSecret.Name = "txtClientSecret";
         this.txtClientSecret.Properties.LookAndFeel.SkinName = "Blue";
         this.txtClientSecret.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
         this.txtClientSecret.Size = new System.Drawing.Size(465, 20);
         this.txtClientSecret.TabIndex = 20;
         // 
         // labelControl4
         // 
         this.labelControl4.Location = new System.Drawing.Point(3, 52);
         this.labelControl4.Name = "labelControl4";
         this.labelControl4.Size = new System.Drawing.Size(64, 13);
         this.labelControl4.TabIndex = 23;
         this.labelControl4.Text = "Perm. Token:";
         // 
         // txtToken
         // 
         this.txtToken.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
         this.txtToken.Location = new System.Drawing.Point(87, 52);
         this.txtToken.Name = "txtToken";
         this.txtToken.Properties.LookAndFeel.SkinName = "Blue";
         this.txtToken.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
         this.txtToken.Size = new System.Drawing.Size(465, 20);
         this.txtToken.TabIndex = 22;
         // 
         // cmdGetToken
         // 
         this.cmdGetToken.Location = new System.Drawing.Point(87, 78);
         this.cmdGetToken.Name = "cmdGetToken";
         this.cmdGetToken.Size = new System.Drawing.Size(90, 27);
         this.cmdGetToken.TabIndex = 24;
         this.cmdGetToken.Text = "Obtain Token";
         this.cmdGetToken.Click += new System.EventHandler(this.cmdGetToken_Click);
         // 
         // ZohoConnectUI
         // 
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
         this.Controls.Add(this.cmdGetToken);
         this.Controls.Add(this.labelControl4);
         this.Controls.Add(this.txtToken);
         this.Controls.Add(this.labelControl3);
         this.Controls.Add(this.txtClientSecret);
         this.Controls.Add(this.labelControl2);
         this.Controls.Add(this.txtClientID);
         this.Controls.Add(this.labelControl1);
         this.Controls.Add(this.txtAPIName);
         this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.Margin = new System.Windows.Forms.Padding(4);
         this.Name = "ZohoConnectUI";
         this.Size = new System.Drawing.Size(553, 143);
         ((System.ComponentModel.ISupportInitialize)(this.txtAPIName.Properties)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtClientID.Properties)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtClientSecret.Properties)).EndInit();
         ((System.ComponentModel.ISupportInitialize)(this.txtToken.Properties)).EndInit();
         this.ResumeLayout(false);
         this.PerformLayout();
      }
      #endregion
   }
}
