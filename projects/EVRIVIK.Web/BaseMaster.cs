/*
 * Master-page counterpart of BaseControl: each overridden lifecycle stage, base handler included,
 * is skipped once the hosting BasePage has stopped the page flow. At PreRender outside the
 * designer, RegisterClientAPI runs on full HTML reloads only. Reload tests, redirects, client info
 * and page state are forwarded to BasePage statics and the page-state container, using the
 * master's Page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using EVRIVIK.Web.ClientInfoEx;

namespace EVRIVIK.Web
{
    public class BaseMaster : MasterEx
    {
        protected virtual void RegisterClientAPI() 
        {
        }

        protected override void OnInit(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            base.OnInit(e);
        }
        protected override void OnLoad(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            base.OnLoad(e);
        }
        protected override void OnPreRender(EventArgs e)
        {
            if (StopProcessingPageFlow) return;
            // Unlike BaseControl there is no Visible check here; callbacks and partial async
            // postbacks skip the registration.
            if (!DesignMode && IsHTMLReload())
            {
                RegisterClientAPI();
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

        protected bool StopProcessingPageFlow
        {
            get
            {
                BasePage baseSelf = Page as BasePage;
                // A master on a page that is not a BasePage never stops.
                return (baseSelf != null && baseSelf._StopProcessingPageFlow);
            }
        }
        protected bool IsHTMLReload() { return BasePage.IsHTMLReload(Page); }
        protected bool IsInitialCall() { return BasePage.IsInitialCall(Page); }

        protected ClientInfoEx.ClientInfoEx ExtendedClientInfo { get { return ClientInfoExControl.GetClientInfo(Request); } }
        protected EVRIVIKApplication.PageState PageState { get { return EVRIVIKApplication.PageStateContainer.Current[Page]; } }

        protected void RedirectEx(string strRedirectUrl)
        {
            BasePage.RedirectEx(Page, strRedirectUrl);
        }
    }
}
