using System;
using System.Web;
using System.Windows.Forms;

namespace DaltaLio.DL.Zoho.Engine.API
	{
	//-shows the consent page in a browser; when the page sends the browser on to the redirect address,
	//-the code in that address is traded for the tokens and the dialog closes
	public class Auth : Form
		{
		private Connection	m_Connection;
		private WebBrowser	m_Browser;

		public Auth(Connection conn)
			{
			m_Connection = conn;
			m_Browser = new WebBrowser() { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
			m_Browser.Navigating += (sender, e) => e.Cancel = Redirected(e.Url);
			Controls.Add(m_Browser);
			Text = "Zoho CRM Authorization";
			ClientSize = new System.Drawing.Size(800, 600);
			StartPosition = FormStartPosition.CenterParent;
			Load += (sender, e) => m_Browser.Navigate(m_Connection.GetCodeUrl());
			}

		//-true for the redirect address: OK once its code gave the tokens, Cancel without a code (consent refused) or when the code is refused
		internal bool Redirected(Uri url)
			{
			if( !url.GetLeftPart(UriPartial.Path).Equals(new Uri(m_Connection.Creds.RedirectUrl).GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase) )
				return false;

			try
				{
				m_Connection.ObtainAuthToken(HttpUtility.ParseQueryString(url.Query)["code"]);
				DialogResult = DialogResult.OK;
				}
			catch( Exception )
				{
				DialogResult = DialogResult.Cancel;
				}
			return true;
			}
		}
	}
