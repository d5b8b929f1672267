/*
 * Keeps an ordered list of GridColumn objects and subscribes to each column's width and text
 * events, relaying both as ColumnChanged. ColumnAdded and ColumnRemoved report list changes.
 * Columns should enter through Add or the indexer and leave through Remove, where handlers are
 * attached and cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Evrivik.Windows.Forms {
	public class GridColumnCollection : CollectionBase {
		#region Public properties

		public GridColumn this[int index] {
			get { return (GridColumn)List[index]; }
			set {
				// Unhook old child events and hook up new ones.
				GridColumn old = (GridColumn)List[index];
				old.SizeChanged -= new EventHandler(column_SizeChanged);
				old.TextChanged -= new EventHandler(column_TextChanged);
				value.SizeChanged += new EventHandler(column_SizeChanged);
				value.TextChanged += new EventHandler(column_TextChanged);
				List[index] = value;
				// Notify callers.
				if(ColumnChanged != null)
					ColumnChanged(this, null);
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Returns the position assigned by the underlying list, which is the count before the add.
		/// </summary>
		public int Add(GridColumn column) {
			// Hook up child events.
			column.SizeChanged += new EventHandler(column_SizeChanged);
			column.TextChanged += new EventHandler(column_TextChanged);
			// Insert column object.
			int index = List.Add(column);
			// Notify callers.
			if(ColumnAdded != null)
				ColumnAdded(this, null);
			// Return index.
			return index;
		}

		/// <summary>
		/// Adds a new column that gets the constructor's width of 10, and discards the index.
		/// </summary>
		public void Add(string text) { Add(new GridColumn(text)); }
		public void AddRange(GridColumn[] columns) { foreach(GridColumn c in columns) Add(c); }

		/// <summary>
		/// RemoveEventHandlers clears all subscribers on the column, not only this collection's
		/// handlers.
		/// </summary>
		public void Remove(GridColumn column) {
			// Unhook child events.
			column.RemoveEventHandlers();
			// Remove column object.
			List.Remove(column);
			// Notify callers.
			if(ColumnRemoved != null)
				ColumnRemoved(this, null);
		}

		#endregion

		#region Internal methods

		#region Internal events

		internal event EventHandler ColumnChanged;
		internal event EventHandler ColumnAdded;
		internal event EventHandler ColumnRemoved;

		#endregion

		#region Internal event handlers

		/// <summary>
		/// Relays with null args and the collection as sender, so listeners see neither which
		/// column changed nor whether it was the size or the text.
		/// </summary>
		internal void column_SizeChanged(System.Object sender, EventArgs e) { if(ColumnChanged != null) ColumnChanged(this, null); }
		internal void column_TextChanged(System.Object sender, EventArgs e) { if(ColumnChanged != null) ColumnChanged(this, null); }

		#endregion

		#endregion
	}
}
