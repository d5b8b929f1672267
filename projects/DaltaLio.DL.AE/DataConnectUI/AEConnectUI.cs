using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.AE.DataAccess;
using EVRIVIK.Common;

namespace DaltaLio.DL.AE.DataConnectUI
{
	/// <summary>
	/// Connection panel for AE: the account's API key; the developer key is the connection
	/// info's own.
	/// </summary>
	public class AEConnectUI : DAConnectionUI
	{
		private LabelControl lblAPIKey = new LabelControl { Text = "API Key:", Location = new Point(3, 3), AutoSize = true };
		private TextEdit txtAPIKey = new TextEdit { Location = new Point(87, 0), Size = new Size(465, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

		public AEConnectUI()
		{
			Controls.Add(lblAPIKey);
			Controls.Add(txtAPIKey);
			Name = "AEConnectUI";
			Size = new Size(553, 26);
		}

		protected override void _Initialize(DAConnectionInfo daInfo)
		{
			txtAPIKey.Text = ((AEConnectionInfo)daInfo).APIKey;
		}

		protected override DAConnectionInfo _GetConnectionInfo()
		{
			return new AEConnectionInfo(txtAPIKey.Text.ToEmptyIfBlank(), true);
		}

		public override void Reset()
		{
			base.Reset();
			txtAPIKey.Text = "";
		}
	}
}
