/*
 * Holds one grid cell's text, back and fore colors, alignment and read-only settings, and raises
 * internal events when the text or either color changes so the owning GridCellCollection can pass
 * the change upward. Text whose first character is '=' counts as a formula, and GetFormulaResult
 * hands the rest of that text to GridFormulaProvider together with the grid to compute a value.
 * Clone copies the text and both colors into a new cell; alignment, read-only flag, read-only
 * color and event subscribers start from their defaults there.
 */
using System;
using System.Drawing;

namespace Evrivik.Windows.Forms {
	public class GridCell : ICloneable {
		private string _text;
		private Color _backColor = Color.White;
		private Color _foreColor = Color.Black;
		private bool _readOnly;
		private Color _readOnlyColor = SystemColors.Control;
		private StringAlignment _horizontalAlignment;

		#region Public properties

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public StringAlignment HorizontalAlignment {
			get { return _horizontalAlignment; }
			set { _horizontalAlignment = value; }
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Behavior")]
		public bool Formula {
			// True only for non-null, non-empty text starting with '=': "=1+2" gives true, while
			// "" and null give false.
			get { return _text != null && _text.Length > 0 && _text[0] == '='; }
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public Color ReadOnlyColor {
			get { return _readOnlyColor; }
			set { _readOnlyColor = value; }
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Behavior")]
		public bool ReadOnly {
			get { return _readOnly; }
			set { _readOnly = value; }
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public string Text {
			get { return _text; }
			set {
				// The event fires after the new value is stored, with null event args, and fires
				// even when the value did not change.
				_text = value;
				// Notify callers.
				if(TextChanged != null)
					TextChanged(this, null);
			}
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public Color BackColor {
			get { return _backColor; }
			set {
				_backColor = value;
				// Notify callers.
				if(BackColorChanged != null)
					BackColorChanged(this, null);
			}
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public Color ForeColor {
			get { return _foreColor; }
			set {
				_foreColor = value;
				// Notify callers.
				if(ForeColorChanged != null)
					ForeColorChanged(this, null);
			}
		}

		#endregion

		#region Public methods

		public GridCell() { }
		public GridCell(string text) { _text = text; }
		public GridCell(string text, Color backColor) { _text = text; _backColor = backColor; }
		public GridCell(string text, Color backColor, Color foreColor) { _text = text; _backColor = backColor; _foreColor = foreColor; }

		#region ICloneable Members

		public System.Object Clone() {
			return new GridCell {
				_backColor = _backColor,
				_foreColor = _foreColor,
				_text = _text
			};
		}

		#endregion

		#endregion

		#region Internal methods

		#region Internal events

		/// <summary>
		/// These events are internal and have no public subscription point; the cell collection
		/// attaches its relay handlers to them.
		/// </summary>
		internal event EventHandler TextChanged;
		internal event EventHandler BackColorChanged;
		internal event EventHandler ForeColorChanged;

		#endregion

		internal string GetFormulaResult(Grid grid) {
			// Expects Formula to be true; Substring(1) drops the leading '=', so "={0,1}*2" is
			// evaluated as "{0,1}*2", and null text throws here.
			return GridFormulaProvider.ParseString(_text.Substring(1), grid);
		}

		/// <summary>
		/// Assigning null drops every subscriber of all three events at once, not only the ones
		/// added by a particular collection.
		/// </summary>
		internal void RemoveEventHandlers() {
			BackColorChanged = null;
			ForeColorChanged = null;
			TextChanged = null;
		}

		#endregion
	}
}
