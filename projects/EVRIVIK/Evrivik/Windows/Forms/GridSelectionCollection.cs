/*
 * Keeps an ordered list of GridSelection objects; unlike the cell, column and row collections, it
 * raises no events and hooks nothing.
 */
using System.Collections.Generic;
using System.Collections;

namespace Evrivik.Windows.Forms {
	public class GridSelectionCollection : CollectionBase {
		#region Public properties

		public GridSelection this[int index] {
			get { return (GridSelection)List[index]; }
			set { List[index] = value; }
		}

		#endregion

		#region Public methods

		public int Add(GridSelection selection) { return List.Add(selection); }
		public void Remove(GridSelection selection) { List.Remove(selection); }

		/// <summary>
		/// Compares by reference, so two selections with identical bounds still count as different.
		/// </summary>
		public bool Contains(GridSelection selection) {
			foreach(GridSelection s in List)
				if(s == selection) return true;
			// Not here.
			return false;
		}

		public void AddRange(GridSelection[] selections) { foreach(GridSelection s in selections) Add(s); }
		public void AddRange(GridSelectionCollection selections) { foreach(GridSelection s in selections) Add(s); }

		#endregion
	}
}
