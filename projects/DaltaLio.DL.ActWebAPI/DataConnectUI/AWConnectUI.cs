using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.ActWebAPI.DataAccess;
using EVRIVIK.Common;

namespace DaltaLio.DL.ActWebAPI.DataConnectUI
{
   /// <summary>
   /// Connection panel for the Act! Web API: the service URL, the database, the user and the
   /// password.
   /// </summary>
   public class AWConnectUI : DAConnectionUI
   {
      private TextEdit txtURL, txtDatabase, txtUser, txtPassword;

      public AWConnectUI()
      {
         txtURL = AddField("URL:", 0);
         txtDatabase = AddField("Database:", 26);
         txtUser = AddField("User:", 52);
         txtPassword = AddField("Password:", 78);
         txtPassword.Properties.PasswordChar = '*';
         Name = "AWConnectUI";
         Size = new Size(553, 104);
      }

      private TextEdit AddField(string label, int top)
      {
         Controls.Add(new LabelControl { Text = label, Location = new Point(3, top + 3), AutoSize = true });
         var txt = new TextEdit { Location = new Point(87, top), Size = new Size(465, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
         Controls.Add(txt);
         return txt;
      }

      protected override void _Initialize(DAConnectionInfo daInfo)
      {
         var info = (AWConnectionInfo)daInfo;
         txtURL.Text = info.URL;
         txtDatabase.Text = info.Database;
         txtUser.Text = info.User;
         txtPassword.Text = info.Password;
      }

      protected override DAConnectionInfo _GetConnectionInfo()
      {
         return new AWConnectionInfo(txtURL.Text.ToEmptyIfBlank(), txtUser.Text.ToEmptyIfBlank(), txtPassword.Text.ToEmptyIfBlank(), txtDatabase.Text.ToEmptyIfBlank());
      }

      public override void Reset()
      {
         base.Reset();
         txtURL.Text = txtDatabase.Text = txtUser.Text = txtPassword.Text = "";
      }
   }
}
