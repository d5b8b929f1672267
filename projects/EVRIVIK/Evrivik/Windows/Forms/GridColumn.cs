/*
 * Describes one grid column: header text, a width that is never set below a minimum through its
 * setter, and an auto-size mode. Width and text changes raise internal events that
 * GridColumnCollection relays as ColumnChanged.
 */
using System;

namespace Evrivik.Windows.Forms {
	public class GridColumn {
		/// <summary>
		/// Every constructor overwrites this initial value: the default and text-only constructors
		/// set 10.
		/// </summary>
		private int _width = 100;
		private int _minWidth = 7;
		private string _text = "";

		private GridColumnAutoSize _autoSize = GridColumnAutoSize.HeaderCellContent;

		#region Public properties

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Behavior")]
		public int MinWidth {
			get { return _minWidth; }
			set {
				// Raising the minimum above the current width goes through the Width setter, so
				// SizeChanged fires: width 10 with MinWidth set to 20 becomes 20. Lowering the
				// minimum leaves the width alone.
				_minWidth = value;
				if (_width < _minWidth) Width = _minWidth;
			}
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Behavior")]
		public GridColumnAutoSize AutoSize {
			get { return _autoSize; }
			set { _autoSize = value; }
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public int Width {
			get { return _width; }
			set {
				// Setting 3 with the default minimum of 7 stores 7; SizeChanged fires even when
				// the stored width does not change.
				_width = value;
				// Do not allow column to become narrower than the minimum width.
				if(_width < _minWidth) _width = _minWidth;
				// Notify callers.
				if(SizeChanged != null)
					SizeChanged(this, null);
			}
		}

		[System.ComponentModel.Browsable(true)]
		[System.ComponentModel.Category("Appearance")]
		public string Text {
			get { return _text; }
			set {
				_text = value;
				// Notify callers.
				if(TextChanged != null)
					TextChanged(this, null);
			}
		}

		#endregion

		#region Public methods

		public GridColumn() { _width = 10; _text = ""; }
		public GridColumn(string text) { _width = 10; _text = text; }
		/// <summary>
		/// The constructor writes the field directly, so the width is stored without clamping and
		/// no event is raised.
		/// </summary>
		public GridColumn(string text, int width) { _width = width; _text = text; }

		#endregion

		#region Internal methods

		#region Internal events

		internal event EventHandler TextChanged;
		internal event EventHandler SizeChanged;

		#endregion

		/// <summary>
		/// Clears every subscriber on both events.
		/// </summary>
		internal void RemoveEventHandlers() {
			TextChanged = null;
			SizeChanged = null;
		}

		#endregion
	}
}
