/*
 * Builds the custom message box at load time from the fields MessageBoxEx fills. It chooses the
 * icon, measures the label and resizes the form to fit the text, then creates and lays out the
 * buttons and recentres the form. Each button carries its definition in Tag, and a click copies
 * that result into DialogResult, which closes the modal form.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using EVRIVIK.Common;

namespace EVRIVIK.GUI.DevExpressEx
{
	internal class MessageBoxImpl : Form
	{
		internal MessageBoxButtons m_Buttons;
		internal MessageBoxIcon m_Icon;
		internal MessageBoxDefaultButton m_DefaultButton;
		/// <summary>
		/// Set to the default button in HandleButtons and focused once the form has been shown.
		/// </summary>
		private DevExpress.XtraEditors.SimpleButton m_FocusButton;
		internal string m_Message = "";

		public MessageBoxImpl()
		{
			InitializeComponent();
		}

		private void Alert_Load(object sender, System.EventArgs e)
		{
			// Control.BackColor features a virtually unusable default color. We'd like to use our container's color instead.
			if (Owner != null)
				this.BackColor = Owner.BackColor;
			// Captured before resizing so the growth can be split evenly around the old position.
			var originalBounds = Bounds;
			picIcon.BackColor = BackColor;
			HandleIcons();
			HandleMessage();
			HandleButtons();

			// Use the form's new size to center it above its owner.
			var newBounds = Bounds;
			// Example: a 143x122 form at (500, 400) that grows to 343x182 moves to (400, 370);
			// negative coordinates are clamped to 0.
			int widthDiff = newBounds.Width - originalBounds.Width;
			int heightDiff = newBounds.Height - originalBounds.Height;
			widthDiff /= 2;
			heightDiff /= 2;

			int x = originalBounds.Left - widthDiff;
			int y = originalBounds.Top - heightDiff;
			if (x < 0)
				x = 0;
			if (y < 0)
				y = 0;
			Location = new Point(x, y);
		}

		private void HandleIcons()
		{
			// With None the icon stays hidden, and HandleMessage then leaves the label at its
			// designer position.
			if (m_Icon != MessageBoxIcon.None)
			{
				picIcon.Visible = true;
				switch (m_Icon)
				{
					case MessageBoxIcon.Asterisk:
						picIcon.Image = SystemIcons.Asterisk.ToBitmap();
						break;
					case MessageBoxIcon.Error:	// Note: MessageBox.Error equals MessageBox.Hand
						picIcon.Image = SystemIcons.Error.ToBitmap();
						break;
					case MessageBoxIcon.Exclamation:
						picIcon.Image = SystemIcons.Exclamation.ToBitmap();
						break;
					case MessageBoxIcon.Question:
						picIcon.Image = SystemIcons.Question.ToBitmap();
						break;
				}
			}
		}

		private void HandleMessage()
		{
			// With the designer icon at left 12 and width 32, the label moves from 12 to 56 and
			// its text is left-aligned.
			if (picIcon.Visible)
			{
				lblMessage.Left += picIcon.Width;
				lblMessage.Left += picIcon.Left;
				lblMessage.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			}
			// Right anchoring is dropped while the form is resized so the label keeps its explicit
			// width. It is restored at the end so that later width changes stretch the label.
			lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left;
			lblMessage.Text = m_Message;

			// Calc the size of the text being displayed
			SizeF size;
			using (Graphics g = Graphics.FromHwnd(this.Handle))
			{
				size = g.MeasureString(m_Message, lblMessage.Font);
			}

			// Compensate for extra line breaks with red border, 
			// otherwise we cannot ensure text will all be vertically visible
			Regex regex = new Regex("\n", RegexOptions.Multiline);
			// Adds half a line height for each line feed in the text, on top of the measured
			// height.
			int redBorderHeight = regex.Matches(lblMessage.Text).Count * (int)(lblMessage.Font.GetHeight() * 0.5);

			// Set the Label width
			lblMessage.Width = (int)size.Width + 1;

			int labelHeight = (int)size.Height + 1 + redBorderHeight;
			// The label's growth is passed on to the form's client height.
			int heightOverflow = labelHeight - lblMessage.Height;
			lblMessage.Height = labelHeight;

			// Calc the new form client size
			int clientWidth = lblMessage.Right + picIcon.Left;
			int clientHeight = ClientSize.Height + heightOverflow;

			// Compute the region of the form
			int frameWidth = this.Width - ClientSize.Width;
			int frameHeight = this.Height - ClientSize.Height;

			// NOTE: DON'T use Bounds! This is a hidden trap!!!
			Size = new System.Drawing.Size(clientWidth + frameWidth, clientHeight + frameHeight + redBorderHeight);
			lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		}

		private void HandleButtons()
		{
			var defs = new System.Collections.Generic.List<ButtonDefinition>();
			// Each supported button set marks its last button as the cancel button, the one Escape
			// triggers; for OK that is the only button.
			switch (m_Buttons)
			{
				case MessageBoxButtons.AbortRetryIgnore:
					defs.Add(new ButtonDefinition("Abort", DialogResult.Abort));
					defs.Add(new ButtonDefinition("Retry", DialogResult.Retry));
					defs.Add(new ButtonDefinition("Ignore", DialogResult.Ignore));
					defs[2].IsCancel = true;
					break;

				case MessageBoxButtons.OK:
					defs.Add(new ButtonDefinition("OK", DialogResult.OK));
					defs[0].IsCancel = true;
					break;

				case MessageBoxButtons.OKCancel:
					defs.Add(new ButtonDefinition("OK", DialogResult.OK));
					defs.Add(new ButtonDefinition("Cancel", DialogResult.Cancel));
					defs[1].IsCancel = true;
					break;

				case MessageBoxButtons.RetryCancel:
					defs.Add(new ButtonDefinition("Retry", DialogResult.Retry));
					defs.Add(new ButtonDefinition("Cancel", DialogResult.Cancel));
					defs[1].IsCancel = true;
					break;

				case MessageBoxButtons.YesNo:
					defs.Add(new ButtonDefinition("Yes", DialogResult.Yes));
					defs.Add(new ButtonDefinition("No", DialogResult.No));
					defs[1].IsCancel = true;
					break;

				case MessageBoxButtons.YesNoCancel:
					defs.Add(new ButtonDefinition("Yes", DialogResult.Yes));
					defs.Add(new ButtonDefinition("No", DialogResult.No));
					defs.Add(new ButtonDefinition("Cancel", DialogResult.Cancel));
					defs[2].IsCancel = true;
					break;
			}
			// A default button index beyond the created buttons is ignored, leaving no default.
			switch (m_DefaultButton)
			{
				case MessageBoxDefaultButton.Button1:
					defs[0].IsDefault = true;
					break;
				case MessageBoxDefaultButton.Button2:
					if (defs.Count > 1)
						defs[1].IsDefault = true;
					break;
				case MessageBoxDefaultButton.Button3:
					if (defs.Count > 2)
						defs[2].IsDefault = true;
					break;
			}

			foreach (ButtonDefinition def in defs)
			{
				var ub = new DevExpress.XtraEditors.SimpleButton();
				ub.Text = def.Caption;

				if (def.IsDefault)
				{
					// Enter triggers the default button and Escape the cancel button; both end in
					// ub_Click.
					AcceptButton = ub;
					m_FocusButton = ub;
				}
				if (def.IsCancel)
					CancelButton = ub;

				ub.Tag = def;
				ub.Click += new System.EventHandler(ub_Click);

				var app = new DevExpress.Utils.AppearanceObject();
				ub.Appearance.BackColor = Color.White;
				ub.Appearance.BackColor2 = Color.FromArgb(192, 192, 192);
				ub.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.Default;

				// The shared s_ButtonSkin takes precedence. If IsNullOrEmpty reports it blank, the
				// skin found on the owner's controls is used, and no skin is applied when both are
				// empty.
				string skin = s_ButtonSkin;
				if (skin.IsNullOrEmpty() && Owner != null)
				{
					skin = Skin.DiscoverSkin(Owner);
				}
				if (skin.IsNotEmpty())
				{
					ub.ApplySkin(skin);
				}
				panButtons.Controls.Add(ub);
			}

			// Each button takes the panel's height and three times that as its width, with half a
			// height between buttons. At 23 pixels, two buttons are 69 wide with 11 spacing,
			// giving a 149-wide panel.
			int spacing = panButtons.Height / 2;
			int x = 0, y = 0;
			Size bSize = new System.Drawing.Size((int)(panButtons.Height * 3), panButtons.Height);
			foreach (Control ctrl in panButtons.Controls)
			{
				ctrl.Size = bSize;
				ctrl.Location = new System.Drawing.Point(x, y);
				x += bSize.Width + spacing;
			}
			// Removes the spacing added after the last button.
			x -= spacing;

			panButtons.Width = x;
			int clientWidth = ClientSize.Width;
			int height = Width;
			int frameHeight = height - clientWidth;
			// The form widens only when it is narrower than the panel. It then gets ten spacings
			// of margin plus the outer-minus-client difference held in frameHeight, and the panel
			// is centred in the client area.
			if (height < panButtons.Width)
				Width = panButtons.Width + 10 * spacing + frameHeight;
			panButtons.Left = (ClientSize.Width - panButtons.Width) / 2;
		}

		private void ub_Click(object sender, System.EventArgs e)
		{
			var ub = (DevExpress.XtraEditors.SimpleButton)sender;
			var def = (ButtonDefinition)ub.Tag;
			this.DialogResult = def.Res;
		}

		private class ButtonDefinition
		{
			public string Caption;
			public DialogResult Res;
			public bool IsDefault = false;
			public bool IsCancel = false;

			public ButtonDefinition(string caption, DialogResult res)
			{
				this.Caption = caption;
				this.Res = res;
			}
		}

		private void MessageBoxImpl_Shown(object sender, System.EventArgs e)
		{
			if (m_FocusButton != null)
				m_FocusButton.Focus();
		}

		/// <summary>
		/// Shared by every box; set through MessageBoxEx.ButtonSkin.
		/// </summary>
		static internal string s_ButtonSkin = "";

		private void picIcon_EditValueChanged(object sender, System.EventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout that the load handlers start from: a 127x83 client area, the label and
		/// icon at (12, 13), and a bottom-anchored button panel.
		/// </summary>
		private void InitializeComponent()
		{
			this.panButtons = new System.Windows.Forms.Panel();
			this.lblMessage = new DevExpress.XtraEditors.LabelControl();
			this.picIcon = new DevExpress.XtraEditors.PictureEdit();
			((System.ComponentModel.ISupportInitialize)(this.picIcon.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// panButtons
			// 
			this.panButtons.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
			this.panButtons.Location = new System.Drawing.Point(34, 48);
			this.panButtons.Name = "panButtons";
			this.panButtons.Size = new System.Drawing.Size(66, 23);
			this.panButtons.TabIndex = 5;
			// 
			// lblMessage
			// 
			this.lblMessage.Appearance.Options.UseTextOptions = true;
			this.lblMessage.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
			this.lblMessage.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
			this.lblMessage.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
			this.lblMessage.Location = new System.Drawing.Point(12, 13);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(0, 13);
			this.lblMessage.TabIndex = 6;
			// 
			// picIcon
			// 
			this.picIcon.Location = new System.Drawing.Point(12, 13);
			this.picIcon.Name = "picIcon";
			this.picIcon.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Stretch;
			this.picIcon.Size = new System.Drawing.Size(32, 33);
			this.picIcon.TabIndex = 7;
			this.picIcon.Visible = false;
			this.picIcon.EditValueChanged += new System.EventHandler(this.picIcon_EditValueChanged);
			// 
			// MessageBoxImpl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(127, 83);
			this.Controls.Add(this.picIcon);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.panButtons);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MessageBoxImpl";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Caption";
			this.Shown += new System.EventHandler(this.MessageBoxImpl_Shown);
			this.Load += new System.EventHandler(this.Alert_Load);
			((System.ComponentModel.ISupportInitialize)(this.picIcon.Properties)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel panButtons;
		private DevExpress.XtraEditors.LabelControl lblMessage;
		private DevExpress.XtraEditors.PictureEdit picIcon;
	}
}
