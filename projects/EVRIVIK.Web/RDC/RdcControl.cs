using System;
using System.ComponentModel;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using EVRIVIK.Web.Scripts;
using EVRIVIK.Common;

namespace EVRIVIK.Web.RDC
{
    /// <summary>
    /// Page control that renders a hidden ActiveX remote desktop client and drives it through
    /// startup script. Connection settings other than the password are kept in view state, so
    /// they survive postbacks; the password is held only for the current request.
    /// </summary>
    public class RdcControl : WebControl
    {
        /// <summary>
        /// Reference name of the MsRdpClient ActiveX object.
        /// </summary>
        private const string ActiveXControlName = "MsRdpClient";

        /// <summary>
        /// JavaScript div name.
        /// </summary>
        private string strDivName = "";

        protected void Page_Load(object sender, EventArgs e)
        {

        }       
        
        protected override void Render(HtmlTextWriter writer)
        {
            // The div id is derived from ClientID, so each instance on a page gets its own wrapper
            // id.
            strDivName = string.Format("div{0}", ClientID);

            HtmlGenericControl scriptDiv = new HtmlGenericControl("div");
            scriptDiv.Attributes["id"] = strDivName;
            scriptDiv.Attributes["style"] = "display:none";

            //Let's make our own object tag to instantiate the control.
            HtmlGenericControl h2 = new HtmlGenericControl("object");
            // The object element takes this control's ClientID, and the startup script passes that
            // same id to EVRIVIK.RDC.New.
            h2.Attributes["id"] = ClientID;
            h2.Attributes["name"] = UniqueID;
            h2.Attributes.Add("classid", "CLSID:9059f30f-4eb1-4bd2-9fdc-36f43a218f4a");
            // The codebase points at the cab file embedded as a web resource of this assembly. The
            // resource name must match the embedded resource exactly, or the browser has nothing
            // to install.
            h2.Attributes["codebase"] = string.Format("{0}#version=5,1,2600,1050",
                                        Page.ClientScript.GetWebResourceUrl(
                                        typeof(RdcControl), 
                                        "EVRIVIK.Web.RDC.msrdp.cab"));
            // A zero size plus the hidden div keeps the ActiveX object out of the page layout.
            h2.Attributes["width"] = "0";
            h2.Attributes["height"] = "0";            
            h2.Attributes["language"] = "javascript";

            //Add our object to the div we made earlier.
            scriptDiv.Controls.Add(h2);
            scriptDiv.RenderControl(writer);
        }

        /// <summary>
        /// Register the client script of the control
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Scripts are registered during init so they are in place before the page renders.
            RegisterClientAPI();
        }

        private void RegisterClientAPI()
        {
            // The shared client globals are enabled first, because RdcClient.js and the startup
            // script both use the EVRIVIK namespace.
            EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page);
            Page.ClientScript.RegisterClientScriptResource(typeof(RdcControl),
                            string.Format("{0}.RdcClient.js",
                            typeof(RdcControl).Namespace));

            // The event handlers are appended after the New call, since they are set on the object
            // returned by EVRIVIK.RDC.Get().
            string strScript = string.Format("EVRIVIK.RDC.New('{0}');", ClientID);
            m_ClientSideEvents.AppendClientEvents(ref strScript);
            // The key "StartUp" is fixed for the type, so when several instances share a page,
            // only the first one's startup script is registered.
            Page.ClientScript.RegisterStartupScript(typeof(RdcControl),
                            "StartUp", strScript, true);
        }

        /// <summary>
        /// Raise the client events
        /// </summary>
        [Category("Behavior")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ClientSideEventsInfo ClientSideEvents
        {
            get { return m_ClientSideEvents; }
            set { m_ClientSideEvents = value; }
        }
        protected ClientSideEventsInfo m_ClientSideEvents = new ClientSideEventsInfo();
        public class ClientSideEventsInfo
        {
            /// <summary>
            /// Gets or sets the client-side script associated with the OnConnecting event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnConnecting
            {
                get { return m_OnConnecting; }
                set { m_OnConnecting = value; }
            }
            private string m_OnConnecting = "";

            /// <summary>
            /// Gets or sets the client-side script associated with the Connected event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnConnected
            {
                get { return m_OnConnected; }
                set { m_OnConnected = value; }
            }
            private string m_OnConnected = "";

            /// <summary>
            /// Gets or sets the client-side script associated with the OnLoginComplete event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnLoginComplete
            {
                get { return m_OnLoginComplete; }
                set { m_OnLoginComplete = value; }
            }
            private string m_OnLoginComplete = "";
            

            /// <summary>
            /// Gets or sets the client-side script associated with the Disconnected event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnDisconnected
            {
                get { return m_OnDisconnected; }
                set { m_OnDisconnected = value; }
            }
            private string m_OnDisconnected = "";

            /// <summary>
            /// Gets or sets the client-side script associated with the FatalError event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnFatalError
            {
                get { return m_OnFatalError; }
                set { m_OnFatalError = value; }
            }
            private string m_OnFatalError = "";
            

            /// <summary>
            /// Gets or sets the client-side script associated with the ConfirmClose event
            /// </summary>
            [PersistenceMode(PersistenceMode.Attribute)]
            public string OnConfirmClose
            {
                get { return m_OnConfirmClose; }
                set { m_OnConfirmClose = value; }
            }
            private string m_OnConfirmClose = "";

            /// <summary>
            /// The handlers are appended in a fixed order. Each non-empty handler adds one
            /// assignment statement to the script.
            /// </summary>
            public void AppendClientEvents(ref string strScript)
            {
                AddEvent(m_OnConnecting, "OnConnecting", ref strScript);
                AddEvent(m_OnConnected, "OnConnected", ref strScript);
                AddEvent(m_OnLoginComplete, "OnLoginComplete", ref strScript);
                AddEvent(m_OnDisconnected, "OnDisconnected", ref strScript);
                AddEvent(m_OnFatalError, "OnFatalError", ref strScript);
                AddEvent(m_OnConfirmClose, "OnConfirmClose", ref strScript);
            }
        
            private void AddEvent(string strEventCode, string strEventName, 
                                                    ref string strScript)
            {
                if (!strEventCode.IsNullOrEmpty())
                {
                    // The handler text is inserted verbatim as a script expression, for example a
                    // function name or an inline function. It is not quoted or encoded.
                    string strEvent = string.Format("EVRIVIK.RDC.Get().{0}={1};"
                                                    , strEventName, strEventCode);
                    strScript += strEvent;
                }
            }

        }

        #region Resolution
        /// <summary>
        /// The resolution setting that is used when you 
        /// establish a connection with the remote 
        /// desktop.
        /// </summary>
        public enum Resolution
        {
            /// <summary>
            /// Run writes the member name, not the number, into the client call as
            /// EVRIVIK.RDC.&lt;name&gt;. Renaming a member must therefore be matched in the client
            /// script.
            /// </summary>
            Display_FullScreen = 0,
            Display_Browser = 1,
            Display_640x480 = 2,
            Display_800x600 = 3,
            Display_1024x768 = 4,
            Display_1280x1024 = 5,
            Display_1600x1200 = 6
        }
        #endregion
        #region Server Name
        /// <summary>
        /// The remote host (Windows 2000) that you wish to 
        /// establish a connection to.
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue("")]
        [Localizable(true)]
        [Bindable(true)]
        public String Server
        {
            get
            {
                return GetProperty("Server");
            }
            set
            {
                SetProperty("Server", value);
            }
        }
        #endregion
        #region User Name
        /// <summary>
        /// User account to present to Windows 2000 Security 
        /// for validation.
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue("")]
        [Localizable(true)]
        [Bindable(true)]
        public String UserName
        {
            get
            {
                return GetProperty("UserName");
            }
            set
            {
                SetProperty("UserName", value);
            }
        }

        #endregion
        #region Password
        /// <summary>
        /// Password to present to Windows 2000 Security for
        /// validation
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue("")]
        [Localizable(true)]
        [Bindable(true)]
        public String Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                m_Password = value;
            }
        }
        private string m_Password = "";
        #endregion
        #region Domain
        /// <summary>
        /// Domain for the user account
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue("")]
        [Localizable(true)]
        [Bindable(true)]
        public String Domain
        {
            get
            {
                return GetProperty("Domain");
            }
            set
            {
                SetProperty("Domain", value);
            }
        }

        #endregion
        #region Start Program
        /// <summary>
        /// Optional, used to specify a program to automatically start for user when the 
        /// connection is established.
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue("")]
        [Localizable(true)]
        [Bindable(true)]
        public String StartProgram
        {
            get
            {
                return GetProperty("StartProgram");
            }
            set
            {
                SetProperty("StartProgram", value);
            }
        }
        #endregion
        #region Screen Resolution
        /// <summary>
        /// Please see <see cref="Resolution"/> for more information on this property.
        /// </summary>
        [Category("Remote Server Parameter")]
        [DefaultValue(true)]
        [Bindable(true)]
        [Localizable(true)]
        public Resolution ScreenResolution
        {
            get
            {
                // Enum.Parse throws if ScreenResolution was never set, because GetProperty then
                // supplies no parsable name. Set it before reading it or calling Run.
                return (Resolution)Enum.Parse(typeof(Resolution),
                            GetProperty("ScreenResolution"));
            }
            set
            {
                SetProperty("ScreenResolution",value.ToString());
            }
        }
        #endregion
        #region Connect
        /// <summary>
        /// Establish a connection based on the parameter you supply
        /// as argument.
        /// </summary>
        /// <param name="server">Server name.</param>
        /// <param name="user">User's login id.</param>
        /// <param name="pwd">User's password.</param>
        /// <param name="domain">Domain name of the user.</param>
        /// <param name="resol">Resolution settings.</param>
        /// <param name="startProg">Auto start program.</param>
        public void Run(String server, String user, String pwd, String domain,
            Resolution resol, String startProg)
        {
            // Every setting is stored first, and then the parameterless Run builds the script from
            // the stored values.
            Server = server;
            UserName = user;
            Password = pwd;
            Domain = domain;
            ScreenResolution = resol;
            StartProgram = startProg;

            Run();
        }

        public void Run(String server, String user, String pwd, String domain,
            Resolution resol)
        {
            // StartProgram is left as it is, so a value set earlier, possibly on a previous
            // request, is still sent.
            Server = server;
            UserName = user;
            Password = pwd;
            Domain = domain;
            ScreenResolution = resol;

            Run();
        }

        public void Run()
        {
            string script = string.Format("EVRIVIK.RDC.Connect('{0}','{1}','{2}','{3}',EVRIVIK.RDC.{4},'{5}');",
                                        JsStringEncode(Server), JsStringEncode(UserName),
                                        JsStringEncode(Password), JsStringEncode(Domain),
                                        ScreenResolution.ToString(), JsStringEncode(StartProgram));
            // The script tags are added here because this RegisterStartupScript overload does not
            // add them itself.
            script = string.Format("<script type='text/javascript'>{0}</script>", script);

            // Register the javascript to client
            Page.ClientScript.RegisterStartupScript(this.GetType(), "EXECSCRIPT", script);
        }
        #endregion

        #region Internal Implementation
        private static string JsStringEncode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return sb.ToString();
        }

        protected string GetProperty(string strProp)
        {
            // Values are stored as strings only. Reads go through ObjectValue.Get, so an unset key
            // comes back in that helper's string form rather than as a raw null.
            return ObjectValue.Get(ViewState[strProp]);
        }

        protected void SetProperty(string strProp, string strValue)
        {
            ViewState[strProp] = strValue;
        }
        #endregion
    }
}
