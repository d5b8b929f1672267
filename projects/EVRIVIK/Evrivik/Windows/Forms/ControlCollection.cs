using System;
using System.Collections;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Collects controls.
	/// </summary>
	public class ControlCollection : CollectionBase
	{
		internal event EventHandler ControlAdded;
		internal event EventHandler ControlRemoved;

		/// <summary>
		/// Gets or sets indexed items.
		/// </summary>
		public Control this[int index]
		{
			get { return (Control) List[index]; }
			set { List[index] = value; }
		}

		/// <summary>
		/// Adds a control to the collection.
		/// </summary>
		public int Add(Control control)
		{
			// The event fires only after the control is in the list, so handlers already see the
			// new count.
			int result = List.Add(control);

			// Is event wired up?
			if (ControlAdded == null)
				return result;

			// Raise event
			ControlAdded(this, new EventArgs());

			// Return
			return result;
		}

		/// <summary>
		/// Removes a control from the collection.
		/// </summary>
		public void Remove(Control control)
		{
			// Removing a control that is not present leaves the list unchanged, but ControlRemoved
			// is still raised.
			List.Remove(control);

			// Is event wired up?
			if (ControlRemoved == null)
				return;

			// Raise event
			ControlRemoved(this, new EventArgs());
		}

		/// <summary>
		/// Gets whether the collection contains the given control.
		/// </summary>
		public bool Contains(Control control)
		{
			foreach (Control c in List)
			{
				// This compares references, so an equal but distinct control does not count.
				if (c == control)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Adds a range of controls.
		/// </summary>
		public void AddRange(Control[] controls)
		{
			// Each control passes through Add, so ControlAdded fires once per control rather than
			// once for the batch.
			foreach (Control c in controls)
				Add(c);
		}
	}
}
