/*
 * Carries the Back, Next and Finish button flags to a page's Activating handlers; Wizard.SetPage
 * fills them from its current state and applies whatever values the handlers leave.
 */
using System;

namespace Evrivik.Windows.Forms
{
	public class WizardPageActivatingEventArgs : EventArgs
	{
		private bool _next = false;
		private bool _back = false;
		private bool _finish = false;

		public bool Next {
			get { return _next; }
			set { _next = value; }
		}
		public bool Back {
			get { return _back; }
			set { _back = value; }
		}
		public bool Finish {
			get { return _finish; }
			set { _finish = value; }
		}

		public WizardPageActivatingEventArgs() {}
		public WizardPageActivatingEventArgs(bool next, bool back, bool finish)
		{
			_next = next;
			_back = back;
			_finish = finish;
		}
	}
}
