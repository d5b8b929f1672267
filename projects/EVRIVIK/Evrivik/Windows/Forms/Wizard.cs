/*
 * Hosts a sequence of WizardPage controls above a strip of Back, Next and Cancel/Finish buttons.
 * The first page added with AddPage becomes visible. SetPage swaps pages and raises, in order, the
 * old page's Closing (which can cancel) and Closed, then the new page's Activating and Activated.
 * The Back and Next buttons only raise BackClicked and NextClicked, so the host moves between
 * pages by calling PreviousPage, NextPage or SetPage. Three flag fields decide which buttons are
 * enabled and whether Cancel shows as Finish.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Evrivik.Windows.Forms
{
	public class Wizard : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Panel _panelButtons;
		private System.Windows.Forms.Panel _panelPages;
		private bool _next;
		private bool _back;
		private bool _finish;

		private WizardPageCollection _pages = new WizardPageCollection();

		/// <summary>
		/// -1 means no page has been added yet.
		/// </summary>
		private int _activeIndex = -1;
		private bool _allowClose = true;

		public event EventHandler BackClicked;
		public event EventHandler NextClicked;
		public event EventHandler FinishClicked;

		public bool AllowClose {
			get { lock ((object)_allowClose) { return _allowClose; } }
			set { lock ((object)_allowClose) { _allowClose = value; SetupButtons(); } }
		}
		/// <summary>
		/// Throws while no page is active, because the index is still -1.
		/// </summary>
		public WizardPage ActivePage { get { return _pages[_activeIndex]; } }
		public int ActiveIndex { get { return _activeIndex; } }
		public bool BackButton {
			get { return _back; }
			set { _back = value; SetupButtons(); _panelButtons.Invalidate(); }
		}
		public bool NextButton {
			get { return _next; }
			set { _next = value; SetupButtons(); _panelButtons.Invalidate(); }
		}
		public bool FinishButton {
			get { return _finish; }
			set {
				_finish = value;
				SetupButtons();
				_panelButtons.Invalidate();
			}
		}

		private System.Windows.Forms.Button _buttonCancel;
		private System.Windows.Forms.Button _buttonNext;
		private System.Windows.Forms.Button _buttonBack;

		public Wizard()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			this.BackColor = Color.White;

			_panelButtons.BackColor = SystemColors.Control;
			_panelButtons.Paint += new PaintEventHandler(panelButtons_Paint);

			_buttonCancel.Click += new EventHandler(buttonCancel_Click);
			_buttonNext.Click += new EventHandler(buttonNext_Click);
			_buttonBack.Click += new EventHandler(buttonBack_Click);

			this.SizeChanged += new EventHandler(Wizard_SizeChanged);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{ 
			this._panelButtons = new System.Windows.Forms.Panel();
			this._panelPages = new System.Windows.Forms.Panel();
			this._buttonBack = new System.Windows.Forms.Button();
			this._buttonNext = new System.Windows.Forms.Button();
			this._buttonCancel = new System.Windows.Forms.Button();
			this._panelButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// _panelButtons
			// 
			this._panelButtons.Controls.Add(this._buttonBack);
			this._panelButtons.Controls.Add(this._buttonNext);
			this._panelButtons.Controls.Add(this._buttonCancel);
			this._panelButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._panelButtons.Location = new System.Drawing.Point(0, 200);
			this._panelButtons.Name = "_panelButtons";
			this._panelButtons.Size = new System.Drawing.Size(312, 64);
			this._panelButtons.TabIndex = 1;
			// 
			// _panelPages
			// 
			this._panelPages.Dock = System.Windows.Forms.DockStyle.Fill;
			this._panelPages.Location = new System.Drawing.Point(0, 0);
			this._panelPages.Name = "_panelPages";
			this._panelPages.Size = new System.Drawing.Size(312, 200);
			this._panelPages.TabIndex = 0;
			// 
			// _buttonBack
			// 
			this._buttonBack.Location = new System.Drawing.Point(72, 24);
			this._buttonBack.Name = "_buttonBack";
			this._buttonBack.TabIndex = 0;
			this._buttonBack.Text = "< Back";
			// 
			// _buttonNext
			// 
			this._buttonNext.Location = new System.Drawing.Point(152, 24);
			this._buttonNext.Name = "_buttonNext";
			this._buttonNext.TabIndex = 1;
			this._buttonNext.Text = "Next >";
			// 
			// _buttonCancel
			// 
			this._buttonCancel.Location = new System.Drawing.Point(232, 24);
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.TabIndex = 2;
			this._buttonCancel.Text = "Cancel";
			// 
			// Wizard
			// 
			this.Controls.Add(this._panelPages);
			this.Controls.Add(this._panelButtons);
			this.Name = "Wizard";
			this.Size = new System.Drawing.Size(312, 264);
			this._panelButtons.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void UpdateButtons()
		{
			// Example with three pages: index 0 enables only Next, index 1 enables Back and Next,
			// and index 2 enables Back and shows Finish.
			if (_activeIndex < 0) {
				_finish = _back = _next = false;
			} else if (_activeIndex == 0) {
				_finish = _back = false;
				_next = true;
			} else if (_activeIndex < _pages.Count - 1) {
				_back = _next = true;
				_finish = false;
			} else if (_activeIndex == _pages.Count - 1) {
				_finish = _back = true;
				_next = false;
			}
			SetupButtons();
		}

		private void SetupButtons()
		{
			if (_finish) {
				_buttonCancel.Text = "Finish";
			} else {
				_buttonCancel.Text = "Cancel";
			}

			_buttonCancel.Enabled = _allowClose;

			_buttonBack.Enabled = _back;
			_buttonNext.Enabled = _next;

			// Right-aligns the buttons with 5-pixel gaps and centres them vertically; with the
			// 312x64 panel and 75x23 buttons, Cancel lands at (232, 21), Next at x 152 and Back at
			// x 72.
			_buttonCancel.Location = new Point(_panelButtons.Width - _buttonCancel.Width - 5, _panelButtons.Height / 2 - _buttonCancel.Height / 2);
			_buttonNext.Location = new Point(_buttonCancel.Location.X - _buttonNext.Width - 5, _buttonCancel.Location.Y);
			_buttonBack.Location = new Point(_buttonNext.Location.X - _buttonBack.Width - 5, _buttonNext.Location.Y);
		}

		public int AddPage(WizardPage page)
		{
			int index = _pages.Add(page);
			page.Dock = DockStyle.Fill;
			page.SetWizard(this);

			// Size parent to accommodate page.
			if (page.ClientSize.Width > _panelPages.ClientSize.Width) {
				// The wizard must already sit in a parent control; the parent grows by the amount
				// the page exceeds the page panel.
				this.Parent.Width += page.ClientSize.Width - _panelPages.ClientSize.Width;
			}
			if (page.ClientSize.Height > _panelPages.ClientSize.Height) {
				this.Parent.Height += page.ClientSize.Height - _panelPages.ClientSize.Height;
			}

			// Only the first page added is shown here; later pages stay hidden until SetPage
			// selects them.
			if (_activeIndex < 0) {
				_panelPages.Controls.Add(page);
				_panelButtons.Invalidate();
				_activeIndex = 0;
			}
			UpdateButtons();
			return index;
		}

		public void NextPage()
		{
			if (_activeIndex >= _pages.Count - 1) throw new Exception("Cannot go past last page.");
			SetPage(_activeIndex + 1);
		}
		public void PreviousPage()
		{
			if (_activeIndex <= 0) throw new Exception("Cannot go before first page.");
			SetPage(_activeIndex - 1);
		}
		public void SetPage(int index)
		{
			if (index < 0 || index >= _pages.Count) throw new ArgumentOutOfRangeException();

			CancelEventArgs a = new CancelEventArgs(false);
			// Assumes a page is already active; if a handler sets Cancel, the current page stays
			// and nothing else changes.
			_pages[_activeIndex].TriggerClosing(a);
			if (a.Cancel) return;

			this.ParentForm.Focus();
			_panelPages.Controls.Clear();

			_pages[_activeIndex].TriggerClosed();

			_activeIndex = index;

			UpdateButtons();

			// Activating handlers start from the flags UpdateButtons just derived and may override
			// them; SetupButtons then applies whatever values they leave.
			WizardPageActivatingEventArgs ae = new WizardPageActivatingEventArgs(_next, _back, _finish);
			_pages[_activeIndex].TriggerActivating(ae);
			_next = ae.Next;
			_back = ae.Back;
			_finish = ae.Finish;

			_panelPages.Controls.Add(_pages[_activeIndex]);
			SetupButtons();
			_panelButtons.Invalidate();

			_pages[_activeIndex].TriggerActivated();
		}
		public void Finish()
		{
			// The sender here is the Cancel button, while a click on that button passes the wizard
			// itself as sender.
			if (FinishClicked != null) FinishClicked(_buttonCancel, new EventArgs());
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			// Cancel acts as Finish only when the finish flag is set and a handler is attached;
			// otherwise it sets DialogResult.Cancel and closes the parent form.
			if (_finish && FinishClicked != null) {
				FinishClicked(this, new EventArgs());
			} else {
				this.ParentForm.DialogResult = DialogResult.Cancel;
				this.ParentForm.Close();
			}
		}

		private void buttonNext_Click(object sender, EventArgs e)
		{
			if (NextClicked != null) NextClicked(this, new EventArgs());
		}

		private void buttonBack_Click(object sender, EventArgs e)
		{
			if (BackClicked != null) BackClicked(this, new EventArgs());
		}

		private void panelButtons_Paint(object sender, PaintEventArgs e)
		{
			// Draws a separator line along the top edge of the button strip.
			e.Graphics.DrawLine(SystemPens.ControlDark, 0, 0, _panelButtons.ClientRectangle.Right, 0);
		}

		private void Wizard_SizeChanged(object sender, EventArgs e)
		{
			// Keeps the buttons right-aligned after a resize.
			SetupButtons();
		}
	}
}
