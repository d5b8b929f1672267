/*
 * Keeps an ordered list of GridRow objects and subscribes to five events on each row (height,
 * name, and cell added, changed or removed), collapsing all of them into RowChanged. RowAdded and
 * RowRemoved report changes to the list itself, so one listener on this collection hears every
 * change beneath it. Rows should enter through Add or the indexer and leave through Remove, where
 * handlers are attached and cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Evrivik.Windows.Forms {
	public class GridRowCollection : CollectionBase {
		#region Public properties

		public GridRow this[int index] {
			get { return (GridRow)List[index]; }
			set {
				// Unhooking the old row before hooking the new one keeps a replaced row from
				// reaching this collection; null is accepted on either side.
				GridRow old = (GridRow)List[index];
				if(old != null) {
					// Unhook replaced row events.
					old.HeightChanged -= new EventHandler(row_HeightChanged);
					old.NameChanged -= new EventHandler(row_NameChanged);
					old.CellAdded -= new EventHandler(row_CellAdded);
					old.CellChanged -= new EventHandler(row_CellChanged);
					old.CellRemoved -= new EventHandler(row_CellRemoved);
				}
				if(value != null) {
					// Hook up child events.
					value.HeightChanged += new EventHandler(row_HeightChanged);
					value.NameChanged += new EventHandler(row_NameChanged);
					value.CellAdded += new EventHandler(row_CellAdded);
					value.CellChanged += new EventHandler(row_CellChanged);
					value.CellRemoved += new EventHandler(row_CellRemoved);
				}
				List[index] = value;
				// Notify callers.
				if(RowChanged != null)
					RowChanged(this, null);
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// A null row throws when its events are subscribed; a row added twice is hooked twice and
		/// relays each change twice.
		/// </summary>
		public int Add(GridRow row) {
			// Hook up child events.
			row.HeightChanged += new EventHandler(row_HeightChanged);
			row.NameChanged += new EventHandler(row_NameChanged);
			row.CellAdded += new EventHandler(row_CellAdded);
			row.CellChanged += new EventHandler(row_CellChanged);
			row.CellRemoved += new EventHandler(row_CellRemoved);
			// Insert row object.
			int index = List.Add(row);
			// Notify callers.
			if(RowAdded != null)
				RowAdded(this, null);
			// Return index.
			return index;
		}

		/// <summary>
		/// RemoveEventHandlers on the row clears its subscribers, which cuts it off from this
		/// collection's relays.
		/// </summary>
		public void Remove(GridRow row) {
			// Unhook child events.
			row.RemoveEventHandlers();
			// Remove row object.
			List.Remove(row);
			// Notify callers.
			if(RowRemoved != null)
				RowRemoved(this, null);
		}

		/// <summary>
		/// Rows cleared here keep their subscriptions to this collection, and exactly one
		/// RowRemoved fires whatever the count, even for an empty list. The method hides
		/// CollectionBase.Clear, so a call through a CollectionBase reference raises no event.
		/// </summary>
		public void Clear() {
			// Clear row object list.
			List.Clear();
			// Notify callers.
			if(RowRemoved != null)
				RowRemoved(this, null);
		}

		#endregion

		#region Internal methods

		#region Internal events

		internal event EventHandler RowChanged;
		internal event EventHandler RowAdded;
		internal event EventHandler RowRemoved;

		#endregion

		#region Internal event handlers

		/// <summary>
		/// All five relays raise RowChanged with null args and the collection as sender, so the
		/// kind of change and the row involved are not passed on.
		/// </summary>
		internal void row_HeightChanged(System.Object sender, EventArgs e) { if(RowChanged != null) RowChanged(this, null); }
		internal void row_NameChanged(System.Object sender, EventArgs e) { if(RowChanged != null) RowChanged(this, null); }
		internal void row_CellAdded(System.Object sender, EventArgs e) { if(RowChanged != null) RowChanged(this, null); }
		internal void row_CellChanged(System.Object sender, EventArgs e) { if(RowChanged != null) RowChanged(this, null); }
		internal void row_CellRemoved(System.Object sender, EventArgs e) { if(RowChanged != null) RowChanged(this, null); }

		#endregion

		#endregion
	}
}
