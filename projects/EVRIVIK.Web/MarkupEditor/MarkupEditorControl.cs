/*
 * Renders a textarea-based editor inside a wrapper div, together with a hidden preview div and a
 * hidden field, and registers a client script that initialises it. The child controls are created
 * in OnInit, so property values set earlier are cached in fields and copied across then. On
 * postback the control reads its value back from the hidden field.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using EVRIVIK.Common;
using System.Collections.Specialized;

namespace EVRIVIK.Web.MarkupEditor 
{
	[ToolboxData("<{0}:MarkupEditorControl runat=server></{0}:MarkupEditorControl>")]
	public class MarkupEditorControl : WebControl, IPostBackDataHandler
	{
		/// <summary>
		/// Cached values that are used before OnInit creates the textarea.
		/// </summary>
		private string m_Value = "";

		private HtmlControl m_Main;
		private HtmlTextArea m_Txa;
		private HtmlInputHidden m_Hid;

		private int m_Cols;
		private int m_Rows;

		private Unit m_W;
		private Unit m_H;

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			m_Main = new HtmlGenericControl("DIV");
			m_Main.ID = ID + "_maindiv";
			m_Main.Style.Add(HtmlTextWriterStyle.Margin, "0px 0px 0px 0px");
			m_Main.Style.Add(HtmlTextWriterStyle.Padding, "0px 0px 0px 0px");

			m_Txa = new HtmlTextArea();
			m_Txa.ID = ID + "_txa";
			m_Txa.Cols = m_Cols;
			m_Txa.Rows = m_Rows;
			m_Txa.Value = m_Value;
			m_Txa.Attributes.Add("class", "textarea.sctme");
			m_Txa.Style.Add("width", "100%");
			m_Txa.Style.Add("width", "100%");
			m_Main.Controls.Add(m_Txa);

			HtmlGenericControl div = new HtmlGenericControl("DIV");
			div.ID = ID + "_div";
			div.Style.Add("white-space", "pre");
			div.Style.Add("border", "1px solid #ccc");
			div.Style.Add("border-top", "2px solid black");
			div.Style.Add("border-left", "2px solid black");
			div.Style.Add("overflow-y", "scroll");
			div.Style.Add("margin-bottom", "1px");
			div.Style.Add("display", "none");
			div.Attributes.Add("class", "div.sctme");
			div.Style.Add("width", "100%");
			div.Style.Add("height", "100%");
			m_Main.Controls.Add(div);

			m_Hid = new HtmlInputHidden();
			m_Hid.ID = ID + "_hid";
			m_Main.Controls.Add(m_Hid);

			Controls.Add(m_Main);

			// Registers the embedded client script once per type, using the wrapper div as the
			// registration target.
			BasePage.RegisterClientScriptIncludeEx(Page, GetType(), "MarkupEditorControlInclude", Page.ClientScript.GetWebResourceUrl(GetType(), typeof(MarkupEditorControl).Namespace + ".MarkupEditorClient.js"), m_Main, null);
		}

		/// <summary>
		/// Before OnInit these properties read and write the cached fields; afterwards they go
		/// straight to the textarea.
		/// </summary>
		public int Cols { get { return m_Txa == null ? m_Cols : m_Txa.Cols; } set { m_Cols = value; if (m_Txa != null) { m_Txa.Cols = m_Cols; } } }
		public int Rows { get { return m_Txa == null ? m_Rows : m_Txa.Rows; } set { m_Rows = value; if (m_Txa != null) { m_Txa.Rows = m_Rows; } } }
		public string Value { get { return m_Txa == null ? m_Value : m_Txa.Value; } set { m_Value = value; if (m_Txa != null) { m_Txa.Value = m_Value; } } }
		/// <summary>
		/// Width and Height are kept in private fields and applied only to the wrapper div during
		/// Render, not to the outer control's own style.
		/// </summary>
		public override Unit Width { get { return m_W; } set { m_W = value; } }
		public override Unit Height { get { return m_H; } set { m_H = value; } }

		//Implementation of the LoadPostData method

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			// Uses the hidden field's posted value, URL-decoded, as the new Value; an empty value
			// leaves Value unchanged. Returning true asks the page to call
			// RaisePostDataChangedEvent, which does nothing.
			string paramString = postCollection[m_Hid.UniqueID];
			if (paramString.IsNotEmpty())
			{
				Value = Page.Server.UrlDecode(paramString);
			}
			return true;
		}
		
		protected override void Render(HtmlTextWriter writer)
		{
			if (!Visible)
				return;

			// The key includes ClientID, so each instance on a page registers its own startup
			// call.
			BasePage.RegisterStartupScriptEx(Page, GetType(), "MarkupEditorControl_" + ClientID,
			string.Format("EVRIVIK.MarkupEditor.InitCtrl('{0}');", m_Txa.ClientID),
			true, m_Main, null);
			m_Main.Style.Add(HtmlTextWriterStyle.Width, m_W.ToString());
			m_Main.Style.Add(HtmlTextWriterStyle.Height, m_H.ToString());

			m_Main.RenderControl(writer);

			// ASP.NET calls LoadPostData only when the post contains a field named after this
			// control's UniqueID, so this empty hidden input makes sure that happens.
			writer.WriteBeginTag("input");
			writer.WriteAttribute("type", "hidden");
			writer.WriteAttribute("name", UniqueID);
			writer.Write(HtmlTextWriter.SelfClosingTagEnd);
		}

		public void RaisePostDataChangedEvent()
		{
		}

	}
}
