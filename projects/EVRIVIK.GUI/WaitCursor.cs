/*
 * Switches the cursor of a form (the active form, or the form holding the given control) to the
 * wait cursor on construction and restores the previous cursor on Dispose, which suits a using
 * block.
 */
using System;
using System.Windows.Forms;

namespace EVRIVIK.GUI
{
	public class WaitCursor : IDisposable
	{
		private Form _this;
		private Cursor _old;

		public WaitCursor() : this(null)
		{
		}
		public WaitCursor(Control ctrl)
		{
			if (ctrl == null)
			{
				_this = Form.ActiveForm;
			}
			else
			{
				_this = ctrl.FindForm();
			}
      Set();
		}
    public void Set()
    {
      if (_this != null)
      {
        _old = _this.Cursor;
        _this.Cursor = Cursors.WaitCursor;
      }
    }
    public void Reset()
    {
			if (_this != null)
			{
        _this.Cursor = _old;
			}
    }
    public void Dispose()
    {
      Reset();
      _this = null;
    }
  }
}
