/*
 * Shared page base that decides at PreInit whether a request goes ahead at all, then clears
 * per-page state and registers client scripts for requests that do. OnPreInit sets
 * m_StopProcessingPageFlow for ping-session requests, or when ContinueWithPageFlow declines after
 * a logout or redirect. Every later lifecycle override returns without calling its base handler,
 * and so do BaseControl and BaseMaster, which read the flag through _StopProcessingPageFlow. On
 * initial calls, flags taken from virtual defaults, and overridable by query-string values, choose
 * how much of PageStateContainer to reset. View state can be parked in page state under a
 * generated key. During callbacks, script registration writes blocks directly, de-duplicated per
 * type and key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;

using EVRIVIK.Common;
using EVRIVIK.Containers;

using EVRIVIK.Web.ClientInfoEx;
using static EVRIVIK.Web.EVRIVIKApplication;
using EVRIVIK.Web.Scripts;

namespace EVRIVIK.Web
{
    /// <summary>
    /// Provides the base PageEx with some regularly accessed useful functions
    /// </summary>
    public class BasePage : PageEx
    {
        // ==================================================================================================================
        // INTERNAL CONSTANTS
        // ==================================================================================================================

        internal const bool CPSBR_Default = false; //Default ClearPageStateBehindRequired (CPSBR) value
        /// <summary>
        /// With CPSBR_Default false and this true, an initial request with no query-string override
        /// takes only the PageState.Clear() branch in OnPreInit.
        /// </summary>
        internal const bool CIPSR_Default = true;  //Default ClearInitialPageStateRequired (CIPSR) value

        /// <summary>
        /// These query-string names are read by the QSFor... methods and appended by the
        /// SetQSFor... methods. A value present in the URL replaces the corresponding virtual
        /// property.
        /// </summary>
        internal const string CPSBR = "_PS_CPSBR"; //URL QS name for CPSBR
        internal const string CIPSR = "_PS_CIPSR"; //URL QS name for CIPSR

        /// <summary>
        /// Single key under which GetPageDataContainer stores the page's data container inside its
        /// PageState.
        /// </summary>
        protected const string PS_PDSC = "_PS_PDSC"; //"PageDataContainer" key for PageState

        // ==================================================================================================================
        // UTILITY FUNCTIONS
        // ==================================================================================================================

        protected bool IsHTMLReload() //NOTE: Changed from "true HTML reload" to also consider returning TRUE any reload, following AJAX async calls
        {
            return IsHTMLReload(this);
        }
        public static bool IsHTMLReload(Page page) //NOTE: Changed from "true HTML reload" to also consider returning TRUE any reload, following AJAX async calls
        {
            // A callback is never a reload, and a first GET always is. A postback counts unless a
            // ScriptManager with partial rendering reports an async postback. So an ordinary full
            // postback returns true and a partial async postback returns false.
            if (page.IsCallback) return false;
            if (!page.IsPostBack) return true;
            if (ScriptManager.GetCurrent(page) != null && ScriptManager.GetCurrent(page).SupportsPartialRendering &&
                ScriptManager.GetCurrent(page).IsInAsyncPostBack) return false;
            return true;
        }

        protected bool IsInitialCall()
        {
            return IsInitialCall(this);
        }
        public static bool IsInitialCall(Page page)
        {
            // True only for the first GET of a page: neither a postback nor a callback.
            return !page.IsPostBack && !page.IsCallback;
        }

        // ==================================================================================================================
        // STORE VIEWSTATE IN SESSION TO REDUCE TRAFFIC BETWEEN CLIENT AND SERVER
        // ==================================================================================================================

        //NOTE ! CACHING EITHER VIEWSTATE OR PAGE STATE CAUSES PROBLEMS 
        //WITH BROWSERS BEHIND PROXIES SINCE NOT ALL REQUESTS SUBSEQUENT TO 
        //LOGON REQUEST CONTAIN THE ASP.NET SESSION ID IN THE COOKIES COLLECTION
        //AND, THUS, YIELD "VIEWSTATE NOT FOUND" ERRONEOUS BEHAVIOR ...
        //IT IS, HENCE, RECOMMENDED THAT CacheViewStateInSession IS 
        //**SET TO FALSE** IN THE PROJECT'S CONCRETE WebPageBase OVERRIDE!
        protected virtual bool CacheViewStateInSession()
        {
            return true; //**RECOMMEND SET TO FALSE** IN THE PROJECT'S CONCRETE WebPageBase OVERRIDE (See NOTE above)
        }
        /// <summary>
        /// Set either from the posted key in LoadPageStateFromPersistenceMedium or by the first
        /// save. A postback therefore saves its new view state under the same key it loaded.
        /// </summary>
        private string m_strViewStateKey = "";
        /// <summary>
        /// The key suffix is the number handed out in SavePageStateToPersistenceMedium, for example
        /// "$$EVRIVIK_VIEW_STATE$$_42".
        /// </summary>
        private string ViewStateCacheKey { get { return "$$EVRIVIK_VIEW_STATE$$_" + m_strViewStateKey; } }

        protected override object LoadPageStateFromPersistenceMedium()
        {
            if (DesignMode || !CacheViewStateInSession())
            {
                return base.LoadPageStateFromPersistenceMedium();
            }

            // When caching is on, the persisted value is the Pair written by the caching branch of
            // SavePageStateToPersistenceMedium: First is null and Second is the key. The real view
            // state is then fetched from PageState under that key.
            Pair pair = (Pair)base.LoadPageStateFromPersistenceMedium();
            m_strViewStateKey = pair.Second.ToString();
            return PageState[ViewStateCacheKey];
        }

        /// <summary>
        /// Process-wide counter shared by all BasePage instances. It is incremented under the lock
        /// so concurrent first saves get distinct keys; for example, two saves after it reads 41
        /// yield 42 and 43.
        /// </summary>
        private static int s_NumGen = 0;
        private static string s_strLockNumGen = "LockNumGen";

        protected override void SavePageStateToPersistenceMedium(object viewState)
        {
            if (DesignMode || !CacheViewStateInSession())
            {
                base.SavePageStateToPersistenceMedium(viewState);
                return;
            }

            // Only a page with no key yet draws a new number. Postbacks keep the key restored by
            // Load, so a page overwrites its own entry instead of adding another.
            if (m_strViewStateKey.IsNullOrEmpty())
            {
                lock (s_strLockNumGen)
                {
                    s_NumGen++;
                    m_strViewStateKey = s_NumGen.ToString();
                }
            }

            // The full view state stays on the server in this page's PageState; only the small key
            // pair below goes into the page.
            PageState[ViewStateCacheKey] = viewState;

			Pair pair = new Pair();
            pair.First = null;
            pair.Second = m_strViewStateKey;
            
            base.SavePageStateToPersistenceMedium(pair);
        }

        // ==================================================================================================================
        // PAGE STATE CONTAINER PROCESSING
        // ==================================================================================================================

        protected PageState PageState { get { return PageStateContainer.Current[this]; } }
        /// <summary>
        /// Static lookup for code that holds only a Page; the container is indexed by that page.
        /// </summary>
        public static PageState GetPageState(Page page) { return PageStateContainer.Current[page]; }

        protected virtual bool ClearPageStateBehindRequired { get { return CPSBR_Default; } }

        /// <summary>
        /// Returns true, and overwrites bRequired, only when the query string carries the key, so
        /// callers seed bRequired with the default first. The indexer's value is converted to bool.
        /// </summary>
        internal static bool QSForClearPageStateBehindRequired(NameValueCollectionAssistant qs, ref bool bRequired)
        {
            if (qs.Collection.AllKeys.Contains(CPSBR))
            {
                bRequired = qs[CPSBR];
                return true;
            }
            return false;
        }
        protected bool QSForClearPageStateBehindRequired(ref bool bRequired)
        {
            return QSForClearPageStateBehindRequired(QueryString, ref bRequired);
        }
        /// <summary>
        /// Builds a URL whose target page will see the flag on its initial call. For example,
        /// passing true adds _PS_CPSBR set to the boolean keyword text, merged into any existing
        /// query string by MergeQueryString.
        /// </summary>
        public static string SetQSForClearPageStateBehindRequired(string url, bool bRequired)
        {
            NameValueCollection qs = new NameValueCollection();
            qs[CPSBR] = bRequired.DisplayedAsBooleanKeyword();
            return QueryStringServices.MergeQueryString(url, qs, false);
        }

        protected virtual bool ClearInitialPageStateRequired { get { return CIPSR_Default; } }

        /// <summary>
        /// Same pattern as the CPSBR reader, for the _PS_CIPSR key.
        /// </summary>
        internal static bool QSForClearInitialPageStateRequired(NameValueCollectionAssistant qs, ref bool bRequired)
        {
            if (qs.Collection.AllKeys.Contains(CIPSR))
            {
                bRequired = qs[CIPSR];
                return true;
            }
            return false;
        }
        protected bool QSForClearInitialPageStateRequired(ref bool bRequired)
        {
            return QSForClearInitialPageStateRequired(QueryString, ref bRequired);
        }
        public static string SetQSForClearInitialPageStateRequired(string url, bool bRequired)
        {
            NameValueCollection qs = new NameValueCollection();
            qs[CIPSR] = bRequired.DisplayedAsBooleanKeyword();
            return QueryStringServices.MergeQueryString(url, qs, false);
        }

        /// <summary>
        /// Effective flag: the virtual default, replaced by the query-string value when one is
        /// present.
        /// </summary>
        private bool _ClearPageStateBehindRequired
        {
            get 
            { 
                bool bRequired = ClearPageStateBehindRequired;
                QSForClearPageStateBehindRequired(ref bRequired);
                return bRequired;
            }
        }
        private bool _ClearInitialPageStateRequired
        {
            get 
            { 
                bool bRequired = ClearInitialPageStateRequired;
                QSForClearInitialPageStateRequired(ref bRequired);
                return bRequired;
            }
        }

        /// <summary>
        /// Fetches or creates the page's data container on first use and caches it in _Data for the
        /// rest of this page instance. It locks the PageState object so concurrent access to it
        /// cannot create and store two containers. initHandler runs only when a new instance is
        /// created. If the stored object is not a T, the as-cast yields null and a new T replaces
        /// it.
        /// </summary>
        protected T GetPageDataContainer<T>(Action<T> initHandler = null) where T : PageDataContainer
        {
            if (_Data == null)
            {
                PageState pageState = PageState;
                lock (pageState)
                {
                    T data = PageState[PS_PDSC] as T;
                    if (data != null) //Lookup/return stored pagestate in data member
                    {
                        _Data = data;
                    }
                    else //Initialize new pagestate, store it, return it in data member
                    {
                        _Data = Activator.CreateInstance<T>();
                        if (initHandler != null) initHandler(_Data as T);
                        PageState[PS_PDSC] = _Data;
                    }
                }
            }
            return (T)_Data;
        }
        /// <summary>
        /// Reads another page type's container from the current PageStateContainer without creating
        /// one. Returns null when nothing is stored or the stored object is not a T.
        /// </summary>
        public static T GetPageDataContainer<T>(Type tpPage) where T : PageDataContainer
        {
            return PageStateContainer.Current[tpPage][PS_PDSC] as T;
        }

        /// <summary>
        /// Container that facilitates shared pagestate between requests.
        /// </summary>
        public class PageDataContainer { }
        /// <summary>
        /// Per-instance cache filled by GetPageDataContainer; each new page instance re-reads it
        /// from PageState.
        /// </summary>
        private PageDataContainer _Data = null;

        // ==================================================================================================================
        // SESSION MANAGEMENT
        // ==================================================================================================================

        //When set, a stand-alone PingSession control is injected into the page control tree at runtime
        //to maintain the session based on RefreshSession requests.
        protected virtual bool PreventSessionExpiration { get { return true; } }

        // ==================================================================================================================
        // CLIENT INFORMATION
        // ==================================================================================================================

        protected virtual bool TrackExtendedClientInfo { get { return true; } }
        protected ClientInfoEx.ClientInfoEx ExtendedClientInfo { get { return ClientInfoExControl.GetClientInfo(Request); } }

        // ==================================================================================================================
        // WAIT CURSOR
        // ==================================================================================================================

        protected virtual bool EnableWaitCursor    { get { return true; }} //This can also be set in web.config

        // ==================================================================================================================
        // PAGE TO BE LOADED WITHIN IFRAME WHICH IS CROSS-DOMAIN
        // ==================================================================================================================
        
        protected virtual bool CanBeHostedInCrossDomainFrame { get { return true; } }
        /// <summary>
        /// Adds the p3p header to the current response. OnInit calls it on full reloads when
        /// CanBeHostedInCrossDomainFrame is true.
        /// </summary>
        public static void P3P() { HttpContext.Current.Response.AddHeader("p3p", "CP=\"DSP COR ADM DEVi TAIi PSA PSD IVAi IVDi CONi HIS OUR IND CNT\""); }

        // ==================================================================================================================
        // BASE JS OUTPUT BLOCKS
        // ==================================================================================================================

        protected virtual void RegisterGlobalClientAPI() { EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page); } //See ScriptManager tag in Interface.master in Web project
        protected virtual void RegisterClientAPI() {  }
        /// <summary>
        /// Builds a script constructor call of the form Class.New('clientID',args...);. A Control
        /// becomes its quoted ClientID. A string is quoted, unless it starts with
        /// constObjectReferenceInScript; then the prefix is stripped and the rest is emitted bare
        /// as a script expression. A bool uses the keyword form, and anything else uses ToString.
        /// For example ("X", "c1", "_$ref$_obj", "a", 5) gives X.New('c1',obj,'a',5);.
        /// </summary>
        public static string ClientAPIInitializationScript(string strJSClassName, string clientID, params object[] parameters)
        {
            string strInit = String.Format("{0}.New(", strJSClassName);
            strInit += String.Format("'{0}'", clientID);
            foreach (object obj in parameters)
            {
                string strParm = "";
                if (obj is Control) strParm = String.Format("'{0}'", (obj as Control).ClientID);
                else if (obj is string)
                {
                    string strObj = obj.ToString();
                    if (strObj.StartsWith(constObjectReferenceInScript)) strParm = strObj.SafeSubstring(constObjectReferenceInScript.Length);
                    else strParm = String.Format("'{0}'", strObj);
                }
                else if (obj is bool) strParm = ((bool)obj).DisplayedAsBooleanKeyword();
                else strParm = obj.ToString();
                strInit += String.Format(",{0}", strParm);
            }
            strInit += ");";
            return strInit;
        }

        /// <summary>
        /// Preface for object references in Ajax script libraries
        /// </summary>
        public const string constObjectReferenceInScript = "_$ref$_";

        // ==================================================================================================================
        // HEADER SCRIPT BLOCKS, LOGOUT, AND REDIRECT
        // ==================================================================================================================

        protected virtual void RegisterScriptBlocks()
        {
            // References are kept in two maps keyed by name. Local ones are app-relative and get
            // resolved against the page; absolute ones are emitted as given.
            Dictionary<string, string> localBlocks = new Dictionary<string, string>();
            Dictionary<string, string> absoluteBlocks = new Dictionary<string, string>();
            if (jQueryEnabled)
            {
                string jQueryLocation = jQueryReference();
                if (jQueryLocal)
                {
                    localBlocks.Add("jQuery", jQueryLocation);
                }
                else
                {
                    absoluteBlocks.Add("jQuery", jQueryLocation);
                }
            }
            if (SilverlightEnabled)
            {
                string SilverlightLocation = SilverlightReference();
                localBlocks.Add("Silverlight", SilverlightLocation);
            }
            // Derived pages add their own entries through these hooks after the built-in jQuery
            // and Silverlight ones. Dictionary.Add throws if a hook reuses a key already present.
            AbsoluteScriptReferences(absoluteBlocks);
            LocalScriptReferences(localBlocks);
            // Resolved URLs are collected first and written back afterwards, because assigning
            // into the dictionary while enumerating its Keys invalidates the enumerator.
            List<KeyValuePair<string, string>> newLocalBlocks = new List<KeyValuePair<string, string>>();
            foreach (string strKey in localBlocks.Keys)
            {
                string strRef = ResolveClientUrl(localBlocks[strKey]);
                newLocalBlocks.Add(new KeyValuePair<string, string>(strKey, strRef));
            }
            foreach (KeyValuePair<string, string> kvp in newLocalBlocks)
            {
                localBlocks[kvp.Key] = kvp.Value;
            }
            // Local entries are merged into the absolute map, where a key present in both makes
            // Add throw. Each entry then becomes a script element in the page Header, with the key
            // as its id source.
            Dictionary<string, string> blocks = absoluteBlocks;
            foreach (KeyValuePair<string, string> kvp in localBlocks) blocks.Add(kvp.Key, kvp.Value);
            foreach (KeyValuePair<string, string> kvp in blocks)
            {
                GeneralTools.CreateScriptBlock(kvp.Key, "", kvp.Value, Header, null);
            }
        }

        protected virtual void LocalScriptReferences(Dictionary<string, string> blocks)
        {
        }
        protected virtual void AbsoluteScriptReferences(Dictionary<string, string> blocks)
        {
        }

        protected virtual bool jQueryEnabled { get { return true; } }
        protected virtual bool jQueryLocal { get { return true; } }
        /// <summary>
        /// With the defaults this yields ~/Scripts/API/jQuery/jquery-1.7.2.min.js. With jQueryLocal
        /// false it yields an absolute jQuery CDN URL for the same version.
        /// </summary>
        protected virtual string jQueryReference()
        {
            if (!jQueryLocal)
            {
                return String.Format("http://code.jquery.com/jquery-{0}.min.js", jQueryVersion);
            }
            return String.Format("~/Scripts/{0}/jquery-{1}.min.js", jQueryLocation, jQueryVersion);
        }
        protected virtual string jQueryLocation { get { return "API/jQuery"; } }
        protected virtual string jQueryVersion { get { return "1.7.2"; } }

        protected virtual bool SilverlightEnabled { get { return false; } } //Default is logical false, with coincident overrides required in derived pages
        protected virtual bool SilverlightLocal { get { return true; } }
        protected virtual string SilverlightReference() { return "~/Scripts/API/Silverlight.js"; }

        // ==================================================================================================================
        // FLOW CONTROL IMPLEMENTATION
        // ==================================================================================================================

        protected bool StopProcessingPageFlow { get { return m_StopProcessingPageFlow; } }
        /// <summary>
        /// Internal accessor through which BaseControl and BaseMaster read the flag of their
        /// hosting page.
        /// </summary>
        internal bool _StopProcessingPageFlow { get { return StopProcessingPageFlow; } }
        /// <summary>
        /// Set in OnPreInit: true for ping-session requests or when ContinueWithPageFlow returns
        /// false.
        /// </summary>
        protected bool m_StopProcessingPageFlow = false;

        /// <summary>
        /// When ContinueWithPageFlow declines, abandoning the session takes precedence over a plain
        /// redirect. A logout, which itself redirects when given a URL, happens only outside
        /// callbacks. A redirect happens only when a URL was supplied. A refusal with neither
        /// simply stops the flow.
        /// </summary>
        private bool CheckContinueWithPageFlow()
        {
            string strRedirectUrl = "";
            bool bAbandonSession = false;
            
            bool bContinueFlow = ContinueWithPageFlow(ref strRedirectUrl, ref bAbandonSession);
            if (!bContinueFlow)
            {
                if (bAbandonSession)
                {
                    if (!IsCallback) ExecuteLogout(strRedirectUrl);
                }
                else if (!strRedirectUrl.IsNullOrEmpty())
                {
                    ImplementRedirect(strRedirectUrl);
                }
            }
            return bContinueFlow;
        }
        /// <summary>
        /// Override to refuse the request: return false and set the redirect URL, the
        /// abandon-session flag, or both. The default lets every request through.
        /// </summary>
        protected virtual bool ContinueWithPageFlow(ref string strRedirectUrl, ref bool bAbandonSession)
        {
            return true;
        }

        /// <summary>
        /// Requires authentication attribute. Decorating derived Page classes with this atribute marks them
        /// as requiring authentication (see RequiresAuthentication and PageRequiresAuthentication).
        /// </summary>
        public class RequiresAuthenticationAttrubute : BooleanAttribute { public RequiresAuthenticationAttrubute(bool bFlag = true) : base(bFlag) { } }

        /// <summary>
        /// Reads the first RequiresAuthenticationAttrubute on the runtime type or its ancestors
        /// (inherit is true) and returns its Flag; with no attribute the result is false.
        /// </summary>
        protected virtual bool RequiresAuthentication
        {
            get
            {
                //Note that Attribute.GetCustomAttributes(Type type, Type attributeType,..) method does not work here, returns
                //no attributes whatsoever, even when class clearly attributed, type first parameter is correct, and actual
                //and attribute types both resolve to same object instance as parameters are debugged. This is, quite
                //possibly, a .NET bug, but don't quite know how to stage debug test to prove this is the case:
                //Stop-gap measure implemented here (the call below works as expected even though the def above returns 
                //object type, since uses 'as' cast instead of passing object instance as parameter to concrete method)
                object[] attributes = GetType().GetCustomAttributes(typeof(RequiresAuthenticationAttrubute), true);
                if (attributes != null && attributes.Length > 0)
                {
                    RequiresAuthenticationAttrubute raa = attributes[0] as RequiresAuthenticationAttrubute;
                    return raa.Flag;
                }
                return false;
            }
        }

        /// <summary>
        /// False for any Page that is not a BasePage.
        /// </summary>
        public static bool PageRequiresAuthentication(Page caller)
        {
            BasePage bpSelf = caller as BasePage;
            return (bpSelf != null && bpSelf.RequiresAuthentication);
        }

		/// <summary>
		/// RedirectEx routes BasePage callers through this virtual, so derived pages can change how
		/// redirects happen. Response.Redirect(string) ends the current response.
		/// </summary>
		protected virtual void ImplementRedirect(string strRedirectUrl)
        {
            HttpContext.Current.Response.Redirect(strRedirectUrl);
        }

        protected void ExecuteLogout(string strLogoutUrl)
        {
            ExecuteLogout(this, strLogoutUrl);
        }
        /// <summary>
        /// Needs a current HttpContext. A null caller falls back to the current handler as a Page,
        /// and the method does nothing if neither exists. The session is abandoned first. Outside
        /// callbacks, the response cookies are replaced by an empty ASP.NET_SessionId cookie. It
        /// then redirects when a URL is given; otherwise it ends the response, except during
        /// callbacks, where it just returns.
        /// </summary>
        public static void ExecuteLogout(Page caller, string strLogoutUrl)
        {
            if (HttpContext.Current == null) return;
            if (caller == null) caller = HttpContext.Current.CurrentHandler as Page;
            if (caller == null) return;
			HttpContext.Current.Session.Abandon();
			if (!caller.IsCallback) //WSS Proxy client life masquerade
			{
				caller.Response.Cookies.Clear();
				caller.Response.Cookies.Add(new HttpCookie("ASP.NET_SessionId", "")); //Not sure this actually works
            }
            if (!strLogoutUrl.IsNullOrEmpty())
            {
                RedirectEx(caller, strLogoutUrl);
            }
            else if (!caller.IsCallback)
            {
                caller.Response.End();
            }
        }

        protected void RedirectEx(string strRedirectUrl)
        {
            RedirectEx(this, strRedirectUrl);
        }
        /// <summary>
        /// Callers that are BasePages redirect through their ImplementRedirect override; any other
        /// Page uses Response.Redirect on the current context.
        /// </summary>
        public static void RedirectEx(Page caller, string strRedirectUrl)
        {
            BasePage baseSelf = caller as BasePage;
            if (baseSelf != null)
            {
                baseSelf.ImplementRedirect(strRedirectUrl);
            }
            else
            {
                HttpContext.Current.Response.Redirect(strRedirectUrl);
            }
        }
        /// <summary>
        /// For code with no Page at hand. It does nothing without an HttpContext and redirects
        /// directly when the current handler is not a Page; otherwise it goes through RedirectEx.
        /// </summary>
        public static void RedirectRequest(string strRedirectUrl)
        {
            HttpContext context = HttpContext.Current;
            if (context == null) return;
            Page page = context.CurrentHandler as Page;
            if (page == null)
            {
                { context.Response.Redirect(strRedirectUrl); return; }
            }
            BasePage.RedirectEx(page, strRedirectUrl);
        }

        // ==================================================================================================================
        // APP LIFE-CYCLES MASQUERADED AS PAGE BASED LIFE-CYCLES ...
        // ==================================================================================================================

        protected override void OnPreInit(EventArgs e)
        {
            if (!DesignMode)
            {
                // A request recognised by PingSessionControl halts the page flow immediately,
                // skipping the rest of this method and base.OnPreInit.
                if (PingSession.PingSessionControl.IsPingSession)
                {
                    m_StopProcessingPageFlow = true;
                    return;
                }
                // Before returning false this may already have logged out or redirected. The
                // stored flag then turns all later stages into no-ops.
                bool bContinueFlow = CheckContinueWithPageFlow();
                m_StopProcessingPageFlow = !bContinueFlow;
                if (_StopProcessingPageFlow) return;

                // State is cleared only on a first GET, so postbacks and callbacks keep their
                // state. Both flags reset the whole container. Behind alone resets everything
                // except this page's state. Initial alone, the default, clears just this page's
                // state. Neither flag leaves everything.
                if (IsInitialCall())
                {
                    bool bClearInitial = _ClearInitialPageStateRequired;
                    bool bClearBehind = _ClearPageStateBehindRequired;
                    if (bClearBehind && bClearInitial)
                    {
                        PageStateContainer.Reset();
                    }
                    else if (bClearBehind)
                    {
                        PageStateContainer.Current.ResetBut(this);
                    }
                    else if (bClearInitial)
                    {
                        PageState.Clear();
                    }
                    Response.CacheControl = "no-cache";
                }
                // Global client script is registered on every full reload, ordinary postbacks
                // included, not only on initial calls.
                if (IsHTMLReload())
                {
                    RegisterGlobalClientAPI();
                }
            }
            base.OnPreInit(e);
        }
        protected override void OnInit(EventArgs e)
        {
            if (!DesignMode)
            {
                // At run time a stopped flow returns here before base.OnInit. In the designer
                // nothing in this block runs, and base.OnInit still does.
                if (_StopProcessingPageFlow) return;
                if (IsHTMLReload())
                {
                    RegisterScriptBlocks();
                }
                if (CanBeHostedInCrossDomainFrame && IsHTMLReload())
                {
                    P3P();
                }
                // The helper controls are injected on every run-time request that gets this far,
                // postbacks included. ClientInfoExControl then emits its script only on full
                // reloads.
                if (PreventSessionExpiration)
                {
                    InjectControl(new PingSession.PingSessionControl());
                }
                if (TrackExtendedClientInfo)
                {
                    InjectControl(new ClientInfoExControl());
                }
                if (EnableWaitCursor)
                {
                    InjectControl(new WaitCursor.WaitCursorControl());
                }
            }
            base.OnInit(e);
        }
        /// <summary>
        /// This and each remaining stage skip both their own work and the base handler once the
        /// flow is stopped. So the events and rendering of a refused or redirected request never
        /// run.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnLoad(e);
        }
        protected override void OnInitComplete(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnInitComplete(e);
        }
        protected override void OnLoadComplete(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnLoadComplete(e);
        }
        protected override void OnPreLoad(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnPreLoad(e);
        }
        protected override void OnPreRender(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            if (!DesignMode && IsHTMLReload())
            {
                RegisterClientAPI();
            }
            base.OnPreRender(e);
        }
        protected override void OnPreRenderComplete(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnPreRenderComplete(e);
        }
        protected override void OnUnload(EventArgs e)
        {
            if (_StopProcessingPageFlow) return;
            base.OnUnload(e);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            if (_StopProcessingPageFlow) return;
            base.Render(writer);
        }

        // ==================================================================================================================
        // SCRIPT REGISTRATION (ALSO DURING CALLBACKS)
        // ==================================================================================================================

        private HashSet<string> m_setIncludeKeys = new HashSet<string>();
        /// <summary>
        /// Keys written during callbacks, stored as type full name plus key, so repeated calls with
        /// the same pair emit one block. Separate sets keep includes and startup scripts apart.
        /// </summary>
        private HashSet<string> m_setScriptKeys = new HashSet<string>();

        /// <summary>
        /// Outside callbacks this delegates to ClientScript. During a callback it writes a script
        /// element into ctrlParent or writer, and silently does nothing if neither is given. The
        /// key is recorded only when CreateScriptBlock reports success, so a failed attempt can be
        /// tried again.
        /// </summary>
        protected void RegisterClientScriptIncludeEx(Type type, string key, string url, Control ctrlParent = null, HtmlTextWriter writer = null)
        {
            if (!IsCallback)
            {
                ClientScript.RegisterClientScriptInclude(type, key, url);
                return;
            }
            if (ctrlParent == null && writer == null) return;
            // For example, type MyCtrl in namespace A with key "lib" gives "A.MyCtrl:lib". The
            // element id comes from GetScriptIncludeID(key), which is "script_lib" by default.
            string strFullKey = String.Format("{0}:{1}", type.FullName, key);
            if (m_setIncludeKeys.Contains(strFullKey)) return;
            string strID = GetScriptIncludeID(key);
            if (GeneralTools.CreateScriptBlock(strID, "", url, ctrlParent, writer))
            {
                m_setIncludeKeys.Add(strFullKey);
            }
        }
        /// <summary>
        /// Same flow as RegisterClientScriptIncludeEx, but the block carries inline code instead of
        /// a src URL. addScriptTags is used only on the non-callback path.
        /// </summary>
        protected void RegisterStartupScriptEx(Type type, string key, string scriptCode, bool addScriptTags, Control ctrlParent = null, HtmlTextWriter writer = null)
        {
            if (!IsCallback)
            {
                ClientScript.RegisterStartupScript(type, key, scriptCode, addScriptTags);
                return;
            }
            if (ctrlParent == null && writer == null) return;
            string strFullKey = String.Format("{0}:{1}", type.FullName, key);
            if (m_setScriptKeys.Contains(strFullKey)) return;
            string strID = GetScriptBlockID(key);
            if (GeneralTools.CreateScriptBlock(strID, scriptCode, "", ctrlParent, writer))
            {
                m_setScriptKeys.Add(strFullKey);
            }
        }
        /// <summary>
        /// Static entry point for controls. Pages that are not BasePages always use ClientScript,
        /// so the callback-only parameters are ignored for them.
        /// </summary>
        public static void RegisterClientScriptIncludeEx(Page page, Type type, string key, string url, Control ctrlParent = null, HtmlTextWriter writer = null)
        {
            BasePage baseSelf = page as BasePage;
            if (baseSelf == null)
            {
                page.ClientScript.RegisterClientScriptInclude(type, key, url);
                return;
            }
            baseSelf.RegisterClientScriptIncludeEx(type, key, url, ctrlParent, writer);
        }
        public static void RegisterStartupScriptEx(Page page, Type type, string key, string scriptCode, bool addScriptTags, Control ctrlParent = null, HtmlTextWriter writer = null)
        {
            BasePage baseSelf = page as BasePage;
            if (baseSelf == null)
            {
                page.ClientScript.RegisterStartupScript(type, key, scriptCode, addScriptTags);
                return;
            }
            baseSelf.RegisterStartupScriptEx(type, key, scriptCode, addScriptTags, ctrlParent, writer);
        }

        protected virtual string GetScriptIncludeID(string key) { return "script_" + key; }
        protected virtual string GetScriptBlockID(string key) { return "script_" + key; }
        /// <summary>
        /// A page that is not a BasePage uses the key itself as the element id. BasePage instances
        /// apply their overridable prefix, "script_" by default.
        /// </summary>
        public static string GetScriptIncludeID(Page page, string key)
        {
            BasePage baseSelf = page as BasePage;
            if (baseSelf == null) return key;
            return baseSelf.GetScriptIncludeID(key);
        }
        public static string GetScriptBlockID(Page page, string key)
        {
            BasePage baseSelf = page as BasePage;
            if (baseSelf == null) return key;
            return baseSelf.GetScriptBlockID(key);
        }

        public BasePage()
        {
        }
    }
}
