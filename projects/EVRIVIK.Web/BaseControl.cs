/*
 * Lets user controls obey a BasePage's decision to halt the request: each overridden lifecycle
 * stage returns before its base handler once StopProcessingPageFlow is set. Derived controls
 * register includes during OnInit. At PreRender, if the control is visible and not in the
 * designer, it gets RegisterClientAPI on full reloads and then RegisterClientAPI_Render(false) on
 * every such request.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EVRIVIK.Web.ClientInfoEx;

namespace EVRIVIK.Web
{
    /// <summary>
    /// Base Class for Web Page Controls
    /// Task 4.7.1: Add sub demarcation of event servicing (RegisterClientAPI_Includes/Render)
    /// </summary>
    public class BaseControl : ControlEx
    {
        /// <summary>
        /// ScriptManager-using derived classes should output include references on Page.OnInit.
        /// </summary>
        protected virtual void RegisterClientAPI() { }
        protected virtual void RegisterClientAPI_Includes() { }
        /// <summary>
        /// OnPreRender passes false for this flag.
        /// </summary>
        protected virtual void RegisterClientAPI_Render(bool inCallback) {}

        protected override void OnInit(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            base.OnInit(e);
            RegisterClientAPI_Includes();
        }
        protected override void OnLoad(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            base.OnLoad(e);
        }
        protected override void OnPreRender(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            if (!DesignMode && Visible)
            {
                // Full registration runs only when the request is neither a callback nor a partial
                // async postback, whereas the render hook below runs on every visible run-time
                // prerender.
                if (IsHTMLReload())
                {
                    RegisterClientAPI();
                }
                RegisterClientAPI_Render(false);
            }
            base.OnPreRender(e);
        }
        protected override void OnUnload(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            base.OnUnload(e);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            if (StopProcessingPageFlow) return;
            base.Render(writer);
        }

        protected void RedirectEx(string strRedirectUrl) // Logout/Redirect
        {
            BasePage.RedirectEx(Page, strRedirectUrl);
        }
        protected bool StopProcessingPageFlow
        {
            get
            {
                BasePage baseSelf = Page as BasePage;
                // False when the hosting page is not a BasePage, so such pages never halt control
                // processing.
                return (baseSelf != null && baseSelf._StopProcessingPageFlow);
            }
        }
        protected bool IsHTMLReload() { return BasePage.IsHTMLReload(Page); }
        protected bool IsInitialCall() { return BasePage.IsInitialCall(Page); }

        protected ClientInfoEx.ClientInfoEx ExtendedClientInfo { get { return ClientInfoExControl.GetClientInfo(Request); } }
        protected EVRIVIKApplication.PageState PageState { get { return EVRIVIKApplication.PageStateContainer.Current[Page]; } }
    }
}
