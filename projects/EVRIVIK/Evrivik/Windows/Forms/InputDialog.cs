/*
 * Shows a small form with a question label, a response combo box, and OK and Cancel buttons. Up to
 * ten earlier responses and their hit counts live in static arrays shared by every instance in the
 * process, and the parameterless constructor offers them as choices. OK copies the combo text into
 * Response and either credits an existing history entry or overwrites the least-used slot; Cancel
 * only sets the Cancel flag and closes.
 */
using System;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms {
	public class InputDialog : System.Windows.Forms.Form {
		#region Private fields

		// Display components.
		private System.Windows.Forms.Label _labelQuery;
		private System.Windows.Forms.Button _buttonOk;
		private System.Windows.Forms.Button _buttonCancel;
		private System.Windows.Forms.ComboBox _comboResponse;

		// History data.
		private static string[] _responses = new string[10];
		private static int[] _hits = new int[10];

		// Data.
		private string _query = "";
		private string _response = "";
		private bool   _cancel = false;

		#endregion

		#region Public properties

		public bool Cancel { get { return _cancel; } }

		public string Query {
			get { return _query; }
			set {
				_query = value;
				if(_labelQuery != null)
					_labelQuery.Text = value;
			}
		}

		public string Response {
			get { return _response; }
			set {
				_response = value;
				if(_comboResponse != null)
					_comboResponse.Text = value;
			}
		}

		#endregion

		#region Public methods

		public InputDialog() {
			// Required for designer support.
			InitializeComponent();
			// Populate combobox with stored responses.
			for(int i=0; i<10; i++)
				if(_responses[i] == null || _responses[i].Length == 0) break; // No more responses in the list.
				else _comboResponse.Items.Insert(0, _responses[i]);
			// Populate dialog fields.
			_labelQuery.Text = _query;
			_comboResponse.Text = _response;
			// Select the text inside the combobox.
			_comboResponse.SelectAll();
		}
		/// <summary>
		/// This constructor fills the label and text but does not load the stored history into the
		/// combo list.
		/// </summary>
		public InputDialog(string query, string response) {
			// Required for designer support.
			InitializeComponent();
			// Populate dialog fields.
			_query = query;
			_response = response;
			_labelQuery.Text = query;
			_comboResponse.Text = response;
		}
		protected override void Dispose(bool disposing) { base.Dispose(disposing); }

		#endregion

		#region Private methods

		#region Component design

		/// <summary>
		/// Besides the click handlers, the buttons carry DialogResult values and are set as
		/// AcceptButton and CancelButton, so Enter and Escape trigger them.
		/// </summary>
		private void InitializeComponent() {
			// Create components.
			this._labelQuery = new System.Windows.Forms.Label();
			this._buttonOk = new System.Windows.Forms.Button();
			this._buttonCancel = new System.Windows.Forms.Button();
			this._comboResponse = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// Layout _labelQuery
			this._labelQuery.Location = new System.Drawing.Point(8, 8);
			this._labelQuery.Name = "_labelQuery";
			this._labelQuery.Size = new System.Drawing.Size(128, 23);
			this._labelQuery.TabIndex = 0;
			this._labelQuery.Text = "{Query}";
			this._labelQuery.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// Layout _buttonOk
			this._buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._buttonOk.Location = new System.Drawing.Point(76, 48);
			this._buttonOk.Name = "_buttonOk";
			this._buttonOk.TabIndex = 2;
			this._buttonOk.Text = "OK";
			this._buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// Layout _buttonCancel
			this._buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._buttonCancel.Location = new System.Drawing.Point(164, 48);
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.TabIndex = 3;
			this._buttonCancel.Text = "Cancel";
			this._buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// Layout _comboResponse
			this._comboResponse.Location = new System.Drawing.Point(144, 8);
			this._comboResponse.Name = "_comboResponse";
			this._comboResponse.Size = new System.Drawing.Size(160, 21);
			this._comboResponse.TabIndex = 1;
			// Layout dialog
			this.AcceptButton = this._buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._buttonCancel;
			this.ClientSize = new System.Drawing.Size(314, 78);
			// Add components to dialog.
			this.Controls.Add(this._comboResponse);
			this.Controls.Add(this._buttonCancel);
			this.Controls.Add(this._buttonOk);
			this.Controls.Add(this._labelQuery);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InputDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "InputDialog";
			this.ResumeLayout(false);
		}

		#endregion

		#region Event handlers

		private void buttonCancel_Click(object sender, EventArgs e) {
			// Leaves _response as it was before the dialog opened.
			_cancel = true; // Don't update response field.
			Close();
		}

		private void buttonOk_Click(object sender, EventArgs e) {
			// Response keeps the untrimmed text, while the history stores and compares the trimmed
			// copy.
			_response = _comboResponse.Text;
			// Trim response to remove extranieous whitespace.
			string response = _response.Trim();
			// An exact match only increments that slot's count, so the history slots stay
			// unchanged.
			if(response.Length > 0) // Valid response.
				for(int i=0; i<10; i++) // Search for literal match.
					if(response == _responses[i]) { _hits[i]++; Close(); return; }
			// No literal match, find least used response and replace.
			int mi = _hits[0];
			int si = 0;
			for(int i=1; i<10; i++) // Serch for index holding reference to least used response.
				if(_hits[i] < mi) { mi = _hits[i]; si = i; }
			// Replace with current response.
			_responses[si] = response; _hits[si] = 1;
			// Close dialog.
			Close();
		}

		#endregion

		#endregion
	}
}
