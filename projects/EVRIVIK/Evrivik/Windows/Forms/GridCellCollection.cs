/*
 * Keeps an ordered list of GridCell objects and subscribes to each cell's text and color events,
 * folding all of them into a single CellChanged event. CellAdded and CellRemoved report changes to
 * the list itself. The relaying depends on cells entering through Add or the indexer and leaving
 * through Remove, which is where handlers are attached and detached.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Evrivik.Windows.Forms {
	public class GridCellCollection : CollectionBase {
		#region Public properties

		public GridCell this[int index] {
			get { return (GridCell)List[index]; }
			set {
				// The old cell is unhooked before the new one is hooked, so a replaced cell stops
				// reaching this collection; null is accepted on either side.
				GridCell old = (GridCell)List[index];
				if(old != null) {
					// Unhook replaced cell events.
					old.BackColorChanged -= new EventHandler(cell_BackColorChanged);
					old.ForeColorChanged -= new EventHandler(cell_ForeColorChanged);
					old.TextChanged -= new EventHandler(cell_TextChanged);
				}
				if(value != null) {
					// Hook up child events.
					value.BackColorChanged += new EventHandler(cell_BackColorChanged);
					value.ForeColorChanged += new EventHandler(cell_ForeColorChanged);
					value.TextChanged += new EventHandler(cell_TextChanged);
				}
				List[index] = value;
				// Notify callers.
				if(CellChanged != null)
					CellChanged(this, null);
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// A null cell throws when its events are subscribed; a cell added twice is hooked twice,
		/// so one change on it raises CellChanged twice.
		/// </summary>
		public int Add(GridCell cell) {
			// Hook up child events.
			cell.BackColorChanged += new EventHandler(cell_BackColorChanged);
			cell.ForeColorChanged += new EventHandler(cell_ForeColorChanged);
			cell.TextChanged += new EventHandler(cell_TextChanged);
			// Insert cell object.
			int index = List.Add(cell);
			// Notify callers.
			if(CellAdded != null)
				CellAdded(this, null);
			// Return index.
			return index;
		}
		public int Add(string text) { return Add(new GridCell(text)); }

		/// <summary>
		/// RemoveEventHandlers clears every subscriber on the cell, including any attached outside
		/// this collection.
		/// </summary>
		public void Remove(GridCell cell) {
			// Unhook child events.
			cell.RemoveEventHandlers();
			// Remove cell object.
			List.Remove(cell);
			// Notify callers.
			if(CellRemoved != null)
				CellRemoved(this, null);
		}

		/// <summary>
		/// Compares by reference, so a cloned cell with the same text and colors is not found.
		/// </summary>
		public bool Contains(GridCell cell) {
			foreach(GridCell c in List)
				if(c == cell) return true;
			// Not here.
			return false;
		}

		public void AddRange(GridCell[] cells) { foreach(GridCell c in cells) Add(c); }
		public void AddRange(GridCellCollection cells) { foreach(GridCell c in cells) Add(c); }

		#endregion

		#region Internal methods

		#region Internal events

		internal event EventHandler CellChanged;
		internal event EventHandler CellAdded;
		internal event EventHandler CellRemoved;

		#endregion

		#region Internal event handlers

		/// <summary>
		/// The incoming args are forwarded, but the sender becomes the collection, so listeners
		/// cannot tell which cell changed.
		/// </summary>
		internal void cell_BackColorChanged(System.Object sender, EventArgs e) { if(CellChanged != null) CellChanged(this, e); }
		internal void cell_ForeColorChanged(System.Object sender, EventArgs e) { if(CellChanged != null) CellChanged(this, e); }
		internal void cell_TextChanged(System.Object sender, EventArgs e) { if(CellChanged != null) CellChanged(this, e); }

		#endregion

		#endregion
	}
}
