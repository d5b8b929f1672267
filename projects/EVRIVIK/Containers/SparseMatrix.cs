using EVRIVIK.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EVRIVIK.Containers
{
	/// <summary>
	/// Represents a theoretically infinite sparse matrix, which only contains materialized non-default cells.
	/// The supported row indices are limited to Int32, while the supported column indices are Int32-Int32 range.
	/// </summary>
	/// <typeparam name="TValue">Type of value at each cell.</typeparam>
	public class SparseMatrix<TValue>
	{
		/// <summary>
		/// Cells are stored row-major in one sparse array. These counts and bounds turn a (row,
		/// column) pair into a single linear key and back.
		/// </summary>
		private int m_NoRows;
		private int m_NoColumns;

		/// <summary>
		/// Keys are linear indices from _ToLinearIndex. Only cells that were stored take up an
		/// entry.
		/// </summary>
		private SparseArray<TValue> m_underlyingArray = new SparseArray<TValue>();
		/// <summary>
		/// The -1 values are placeholders. Both constructors overwrite all four bounds.
		/// </summary>
		private int m_MinRowIndex = -1;
		private int m_MaxRowIndex = -1;
		private int m_MinColIndex = -1;
		private int m_MaxColIndex = -1;

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="noRows">The number of rows in the matrix</param>
		/// <param name="noColumns">The number of columns in the matrix</param>
		public SparseMatrix(int noRows, int noColumns)
		{
			// A zero or negative size is rejected. In this form, row and column indices always
			// start at 0.
			if (noRows <= 0 || noColumns <= 0)
				throw new ArgumentException("Number of rows or columns must be non-0 positive number");
			m_NoRows = noRows;
			m_NoColumns = noColumns;
			m_MinRowIndex = 0;
			m_MaxRowIndex = m_NoRows - 1;
			m_MinColIndex = 0;
			m_MaxColIndex = m_NoColumns - 1;
			if ((long)m_NoRows * m_NoColumns < 0)
				throw new ArgumentOutOfRangeException("Matrix exceeds the number of maximum addressable cells, which is max of int64");
			// Reading a cell that was never stored returns the default value, not an error.
			m_underlyingArray.DefaultBehavior = SparseArray<TValue>.AbsentValueBehavior.Default;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="minRowIndex">The minimum row address</param>
		/// <param name="maxRowIndex">The maximum row address</param>
		/// <param name="minColIndex">The minimum column address</param>
		/// <param name="maxColIndex">The maximum column address</param>
		public SparseMatrix(int minRowIndex, int maxRowIndex, int minColIndex, int maxColIndex)
		{
			m_MinRowIndex = minRowIndex;
			m_MaxRowIndex = maxRowIndex;
			m_MinColIndex = minColIndex;
			m_MaxColIndex = maxColIndex;
			// The bounds are widened to long before subtracting, so a range such as
			// Int32.MinValue..Int32.MaxValue does not wrap. The cast to ulong turns a negative
			// count into a huge value, so it is rejected too. For example, min 5 and max 3 give
			// -1, which becomes a huge ulong and throws. Min 5 and max 4 give 0 rows and pass.
			if ((ulong)((long)m_MaxRowIndex - (long)m_MinRowIndex + 1) > Int32.MaxValue)
				throw new ArgumentOutOfRangeException("Maximum number of rows cannot exceed max of int32");
			if ((ulong)((long)m_MaxColIndex - (long)m_MinColIndex + 1) > Int32.MaxValue)
				throw new ArgumentOutOfRangeException("Maximum number of columns cannot exceed max of int32");
			// This fits in an int because of the checks above.
			m_NoRows = m_MaxRowIndex - m_MinRowIndex + 1;
			m_NoColumns = m_MaxColIndex - m_MinColIndex + 1;
			if ((long)m_NoRows * m_NoColumns < 0)
				throw new ArgumentOutOfRangeException("Matrix exceeds the number of maximum addressable cells, which is max of int64");
			m_underlyingArray.DefaultBehavior = SparseArray<TValue>.AbsentValueBehavior.Default;
		}
		#endregion

		#region Private members

		/// <summary>
		/// Both indices are absolute and checked against the inclusive bounds. The result is the
		/// offset counted from the top-left cell. For example, with min row 10, min column -2 and 5
		/// columns, cell (12, 1) gives (12-10)*5 + (1+2) = 13.
		/// </summary>
		private long _ToLinearIndex(int rowIndex, int colIndex)
		{
			// Check validity of indices
			if (rowIndex < m_MinRowIndex || rowIndex > m_MaxRowIndex ||
				colIndex < m_MinColIndex || colIndex > m_MaxColIndex)
				throw new IndexOutOfRangeException();

			// Return linear index
			return (long)(rowIndex - m_MinRowIndex) * m_NoColumns + (colIndex - m_MinColIndex);
		}

		/// <summary>
		/// This is the inverse of _ToLinearIndex, with the same row-major layout and the minimums
		/// added back.
		/// </summary>
		private void _FromLinearIndex(/* not int */ long li, out int rowIndex, out int colIndex)
		{
			// Continuing the example: 13 / 5 = 2, plus 10 gives row 12. 13 % 5 = 3, plus -2 gives
			// column 1.
			rowIndex = (int)(li / m_NoColumns) + m_MinRowIndex;
			colIndex = (int)(li % m_NoColumns) + m_MinColIndex;
		}
		#endregion

		#region Properties

		/// <summary>
		/// The minimum absolute row index
		/// </summary>
		public int MinRowIndex { get { return m_MinRowIndex; } }
		/// <summary>
		/// The maximum absolute row index
		/// </summary>
		public int MaxRowIndex { get { return m_MaxRowIndex; } }
		/// <summary>
		/// The minimum absolute column index
		/// </summary>
		public int MinColIndex { get { return m_MinColIndex; } }
		/// <summary>
		/// The maximum absolute column index
		/// </summary>
		public int MaxColIndex { get { return m_MaxColIndex; } }
		/// <summary>
		/// Number of rows
		/// </summary>
		public int NoRows { get { return m_NoRows; } }
		/// <summary>
		/// Number of columns
		/// </summary>
		public int NoColumns { get { return m_NoColumns; } }
		/// <summary>
		/// Default cell value
		/// </summary>
		public TValue DefaultValue { get { return m_underlyingArray.DefaultValue; } }

		/// <summary>
		/// Gets or sets the value on a cell
		/// </summary>
		/// <param name="rowIndex"></param>
		/// <param name="colIndex"></param>
		/// <returns></returns>
		public TValue this[int rowIndex, int colIndex]
		{
			// Coordinates outside the bounds throw IndexOutOfRangeException. An in-range absent
			// cell yields the default value.
			get
			{
				long linearIndex = _ToLinearIndex(rowIndex, colIndex);
				return m_underlyingArray[linearIndex];
			}
			set
			{
				Set(rowIndex, colIndex, value);
			}
		}

		#endregion

		#region Public methods

		/// <summary>
		/// The coordinates are bounds-checked the same way as for the indexer. The work is then
		/// handed to the underlying array's GetForUpdate.
		/// </summary>
		public TValue GetForUpdate(int rowIndex, int colIndex)
		{
			long linearIndex = _ToLinearIndex(rowIndex, colIndex);
			return m_underlyingArray.GetForUpdate(linearIndex);
		}

		/// <summary>
		/// Sets the value/ cell at the specified row index and column index.
		/// </summary>
		public void Set(int rowIndex, int colIndex, TValue value)
		{
			long linearIndex = _ToLinearIndex(rowIndex, colIndex);
			m_underlyingArray.Set(linearIndex, value);
		}

		/// <summary>
		/// Removes the value/ cell at the specified row index and colunm index.
		/// </summary>
		/// <param name="rowIndex"></param>
		/// <param name="colIndex"></param>
		public void Remove(int rowIndex, int colIndex)
		{
			long linearIndex = _ToLinearIndex(rowIndex, colIndex);
			m_underlyingArray.Remove(linearIndex);
		}

		/// <summary>
		/// Resets this instance by clearing all data.
		/// </summary>
		/// <remarks>All elements are reset to the absent state.</remarks>
		public void Clear()
		{
			m_underlyingArray.Clear();
		}

		/// <summary>
		/// Returns the specified row as a SparseArray
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>SparseArray containing the non-default cells of the row</returns>
		public SparseArray<TValue> GetSparseRow(int rowIndex)
		{
			return GetSparseRow(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Returns the specified row as a SparseArray
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending column</param>
		/// <returns>SparseArray containing the non-default cells of the row</returns>
		public SparseArray<TValue> GetSparseRow(int rowIndex, int startCol, int endCol)
		{
			// Both endpoints are validated and the range is inclusive. The result holds only
			// stored cells, keyed by absolute column index rather than linear index.
			SparseArray<TValue> ret = new SparseArray<TValue>();
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			foreach (KeyValuePair<long, TValue> kv in m_underlyingArray.GetSparseRange(rangeStart, rangeEnd))
			{
				int oRowIndex = -1;
				int oColIndex = -1;
				_FromLinearIndex(kv.Key, out oRowIndex, out oColIndex);
				ret[oColIndex] = kv.Value;
			}
			return ret;
		}

		/// <summary>
		/// Returns the row as a mapped list of cells
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>ListDictionary containing the non-default cells of the row</returns>
		public ListDictionary<int, TValue> GetSparseRowCells(int rowIndex)
		{
			return GetSparseRowCells(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Returns the row as a mapped list of cells
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending column</param>
		/// <returns>ListDictionary containing the non-default cells of the row</returns>
		public ListDictionary<int, TValue> GetSparseRowCells(int rowIndex, int startCol, int endCol)
		{
			// This has the same range rules as GetSparseRow. Only stored cells appear, keyed by
			// absolute column.
			ListDictionary<int, TValue> ret = new ListDictionary<int, TValue>();
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			foreach (KeyValuePair<long, TValue> kv in m_underlyingArray.GetSparseRange(rangeStart, rangeEnd))
			{
				int oRowIndex = -1;
				int oColIndex = -1;
				_FromLinearIndex(kv.Key, out oRowIndex, out oColIndex);
				ret[oColIndex] = kv.Value;
			}
			return ret;
		}

		/// <summary>
		/// Returns the row as a indexed collection of cells (sparse elements filled with default values)
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>ListDictionary containing all cells of the row</returns>
		/// <remarks>All columns between MinColIndex and MaxColIndex are listed</remarks>
		public ListDictionary<int, TValue> GetRowCells(int rowIndex)
		{
			return GetRowCells(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Returns the row as a indexed collection of cells (sparse elements filled with default values)
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending Column</param>
		/// <returns>ListDictionary containing all cells of the row</returns>
		public ListDictionary<int, TValue> GetRowCells(int rowIndex, int startCol, int endCol)
		{
			// This uses GetRange rather than GetSparseRange, which is the full-row form documented
			// above.
			ListDictionary<int, TValue> ret = new ListDictionary<int, TValue>();
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			foreach (KeyValuePair<long, TValue> kv in m_underlyingArray.GetRange(rangeStart, rangeEnd))
			{
				int oRowIndex;
				int oColIndex;
				_FromLinearIndex(kv.Key, out oColIndex, out oRowIndex);
				ret[oRowIndex] = kv.Value;
			}
			return ret;
		}

		/// <summary>
		/// Enumerates the row cells
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>Iteration result</returns>
		/// <remarks>Will iterate the entire row between MinCol and MaxCol, including empty cells</remarks>
		public IEnumerable<KeyValuePair<int, TValue>> EnumerateRowCells(int rowIndex)
		{
			return EnumerateRowCells(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Enumerates the row cells
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending column</param>
		/// <returns>Iteration result</returns>
		/// <remarks>Will iterate the row between startCol and endCol, including empty cells</remarks>
		public IEnumerable<KeyValuePair<int, TValue>> EnumerateRowCells(int rowIndex, int startCol, int endCol)
		{
			// The bounds are checked now, when this method is called. The cells themselves are
			// read lazily, as the caller enumerates.
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			return new CellEnumerable(this, m_underlyingArray.EnumerateRange(rangeStart, rangeEnd));
		}

		/// <summary>
		/// Returns all cells of a row as an indexed collection (sparse elements filled with default values)
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>List containing all cells of the row</returns>
		public List<TValue> GetRowValues(int rowIndex)
		{
			return GetRowValues(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Returns all cells of a row as an indexed collection (sparse elements filled with default values)
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending column</param>
		/// <returns>List containing all cells of the row</returns>
		public List<TValue> GetRowValues(int rowIndex, int startCol, int endCol)
		{
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			// This is delegated entirely to the underlying array over the inclusive linear range
			// for this row.
			return m_underlyingArray.GetValues(rangeStart, rangeEnd);
		}

		/// <summary>
		/// Enumerates the cells of a row between MinCol and MaxCol
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <returns>Iterator</returns>
		public IEnumerable<TValue> EnumerateRowValues(int rowIndex)
		{
			return EnumerateRowValues(rowIndex, m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Enumerates the cells of a row between startCol and endCol
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		/// <param name="startCol">Starting column</param>
		/// <param name="endCol">Ending column</param>
		/// <returns>Iterator</returns>
		public IEnumerable<TValue> EnumerateRowValues(int rowIndex, int startCol, int endCol)
		{
			// Convert row coordinates to linear coordinates, then just delegate
			long rangeStart = _ToLinearIndex(rowIndex, startCol);
			long rangeEnd = _ToLinearIndex(rowIndex, endCol);
			return m_underlyingArray.EnumerateValues(rangeStart, rangeEnd);
		}

		/// <summary>
		/// Gets a value indicating whether the specified row, as defined by the min and max columns, has zero defined cells.
		/// </summary>
		/// <param name="rowIndex"></param>
		/// <returns>True if the row is *completely* empty.</returns>
		public bool IsRowEmpty(int rowIndex)
		{
			// Convert row coordinates to linear coordinates
			long rangeStart = _ToLinearIndex(rowIndex, m_MinColIndex);
			// The early break below assumes GetKnownIndices returns its indices in ascending
			// order.
			long rangeEnd = _ToLinearIndex(rowIndex, m_MaxColIndex);
			// See if any known elements are above the index
			List<long> knownIndices = m_underlyingArray.GetKnownIndices();
			bool ret = true;
			foreach (var i in knownIndices)
			{
				var ii = i;
				// The moment we pass the upper limit of the range, stop the checking
				if (ii > rangeEnd)
					break;
				// If we were able to find a known index in the range, then it means that the range is not empty
				if (ii >= rangeStart)
					ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Gets a list containing the non-empty rows of this sparse matrix
		/// </summary>
		/// <returns>List containing the non-empty rows in this sparse matrix</returns>
		public List<int> GetNonEmptyRows()
		{
			// Each stored cell maps to its row, and Unique drops duplicates, so a row with several
			// cells is listed once.
			return m_underlyingArray.GetKnownIndices().Select(l => { int rib, cib; _FromLinearIndex(l, out rib, out cib); return rib; }).ToList().Unique();
		}

		#endregion

		#region Internal methods

		internal List<TValue> GetEmptyRow()
		{
			return GetEmptyRow(m_MinColIndex, m_MaxColIndex);
		}

		internal List<TValue> GetEmptyRow(int startCol, int endCol)
		{
			// A negative capacity makes List throw ArgumentOutOfRangeException. So endCol must be
			// at least startCol - 1.
			List<TValue> ret = new List<TValue>(endCol - startCol + 1);
			for (int i = startCol; i <= endCol; i++)
			{
				ret.Add(this.DefaultValue);
			}
			return ret;
		}

		internal ListDictionary<int, TValue> GetEmptyRowMapped()
		{
			return GetEmptyRowMapped(m_MinColIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Keys are absolute column indices. Every value is DefaultValue, giving the shape of an
		/// empty row.
		/// </summary>
		internal ListDictionary<int, TValue> GetEmptyRowMapped(int startCol, int endCol)
		{
			var ret = new ListDictionary<int, TValue>();
			for (int i = startCol; i <= endCol; i++)
			{
				ret.Add(i, this.DefaultValue);
			}
			return ret;
		}

		#endregion

		#region Enumerators

		/// <summary>
		/// This turns linear keys back into absolute column indices. The row part is dropped,
		/// because each enumeration covers a single row.
		/// </summary>
		private class CellEnumerator : IEnumerator<KeyValuePair<int, TValue>>
		{
			private SparseMatrix<TValue> m_Owner;
			private IEnumerator<KeyValuePair<long, TValue>> m_UnderlyingIterator;

			internal CellEnumerator(SparseMatrix<TValue> owner, IEnumerable<KeyValuePair<long, TValue>> cells)
			{
				this.m_Owner = owner;
				this.m_UnderlyingIterator = cells.GetEnumerator();
			}

			public KeyValuePair<int, TValue> Current { get { return _Current; } }

			Object System.Collections.IEnumerator.Current { get { return _Current; } }

			private KeyValuePair<int, TValue> _Current
			{ 
				get
				{
					var ret = m_UnderlyingIterator.Current;
					int rowIndex;
					int colIndex;
					m_Owner._FromLinearIndex(ret.Key, out rowIndex, out colIndex);
					return new KeyValuePair<int, TValue>(colIndex, ret.Value);
				}
			}

			/// <summary>
			/// Disposing twice is harmless, because the underlying iterator is released only once.
			/// </summary>
			public void Dispose()
			{
				if (m_UnderlyingIterator != null)
				{
					m_UnderlyingIterator.Dispose();
					m_UnderlyingIterator = null;
				}
			}

			public bool MoveNext()
			{
				return m_UnderlyingIterator.MoveNext();
			}

			public void Reset()
			{
				m_UnderlyingIterator.Reset();
			}
		}

		private class CellEnumerable : IEnumerable<KeyValuePair<int, TValue>>
		{
			private SparseMatrix<TValue> m_Parent;
			private IEnumerable<KeyValuePair<long, TValue>> m_UnderlyingCollection;

			internal CellEnumerable(SparseMatrix<TValue> parent, IEnumerable<KeyValuePair<long, TValue>> underlyingCollection)
			{
				this.m_Parent = parent;
				this.m_UnderlyingCollection = underlyingCollection;
			}

			public IEnumerator<KeyValuePair<int, TValue>> GetEnumerator()
			{
				return new CellEnumerator(this.m_Parent, this.m_UnderlyingCollection);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return new CellEnumerator(this.m_Parent, this.m_UnderlyingCollection);
			}
		}
		#endregion

		/// <summary>
		/// Represents a usable row of the sparse matrix, complete with all the row operations provided via the Sparse Matrix object
		/// </summary>
		internal class RowImpl
		{
			/// <summary>
			/// This is shared by Row and SparseRow. When the row is marked empty, the storage is
			/// not touched and an empty-shaped result is built instead.
			/// </summary>
			internal SparseMatrix<TValue> m_Owner;

			/// <summary>
			/// Gets or sets a value indicating whether the row contains cells.
			/// </summary>
			/// <value><c>true</c> if this instance has cells; otherwise, <c>false</c>.</value>
			internal bool HasCells { get; set; }

			/// <summary>
			/// Always calls that return the full representation of the row (all columns)
			/// </summary>
			internal bool AllowNonSparseCalls { get; set; }

			/// <summary>
			/// Actual row index of this row
			/// </summary>
			public int RowIndex { get; internal set; }

			public bool IsNotEmpty { get { return HasCells; } }

			public bool IsEmpty { get { return !IsNotEmpty; } }

			#region Methods

			public SparseArray<TValue> AsSparseRow()
			{
				if (IsEmpty)
					return new SparseArray<TValue>();
				return m_Owner.GetSparseRow(RowIndex);
			}

			public SparseArray<TValue> AsSparseRow(int startCol, int endCol)
			{
				if (IsEmpty)
					return new SparseArray<TValue>();
				return m_Owner.GetSparseRow(RowIndex, startCol, endCol);
			}

			public ListDictionary<int, TValue> GetSparseCells()
			{
				if (IsEmpty)
					return new ListDictionary<int, TValue>();
				return m_Owner.GetSparseRowCells(RowIndex);
			}

			public ListDictionary<int, TValue> GetSparseCells(int startCol, int endCol)
			{
				if (IsEmpty)
					return new ListDictionary<int, TValue>();
				return m_Owner.GetSparseRowCells(RowIndex, startCol, endCol);
			}

			public ListDictionary<int, TValue> GetCells()
			{
				// Full-row results need AllowNonSparseCalls, which only Row sets.
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				if (IsEmpty)
					return m_Owner.GetEmptyRowMapped();
				return m_Owner.GetRowCells(RowIndex);
			}

			public ListDictionary<int, TValue> GetCells(int startCol, int endCol)
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				if (IsEmpty)
					return m_Owner.GetEmptyRowMapped(startCol, endCol);
				return m_Owner.GetRowCells(RowIndex, startCol, endCol);
			}

			public List<TValue> GetValues()
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				if (IsEmpty)
					return m_Owner.GetEmptyRow();
				return m_Owner.GetRowValues(RowIndex);
			}

			public List<TValue> GetValues(int startCol, int endCol)
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				if (IsEmpty)
					return m_Owner.GetEmptyRow(startCol, endCol);
				return m_Owner.GetRowValues(RowIndex, startCol, endCol);
			}

			/// <summary>
			/// Unlike the methods above, the enumerators have no empty-row shortcut and always read
			/// through the owner.
			/// </summary>
			public IEnumerable<KeyValuePair<int, TValue>> EnumerateCells()
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				return m_Owner.EnumerateRowCells(RowIndex);
			}

			public IEnumerable<KeyValuePair<int, TValue>> EnumerateCells(int startCol, int endCol)
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				return m_Owner.EnumerateRowCells(RowIndex, startCol, endCol);
			}

			public IEnumerable<TValue> EnumerateValues()
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				return m_Owner.EnumerateRowValues(RowIndex);
			}

			public IEnumerable<TValue> EnumerateValues(int startCol, int endCol)
			{
				if (!AllowNonSparseCalls)
					throw new InvalidOperationException("This instance allows only sparse calls");
				return m_Owner.EnumerateRowValues(RowIndex, startCol, endCol);
			}

			#endregion
		}

		/// <summary>
		/// Defines a usable row that only allows the sparse interface (like Sparse Rows)
		/// </summary>
		public class BaseRow
		{
			internal RowImpl _Row;
			private IterationRange m_Parent;

			/// <summary>
			/// The owner matrix comes from the range. HasCells is whatever the iterator reported
			/// for this row.
			/// </summary>
			protected BaseRow(IterationRange parent, int rowIndex, bool hasCells)
			{
				this._Row = new RowImpl();
				this._Row.m_Owner = parent.m_Parent;
				this._Row.RowIndex = rowIndex;
				this._Row.HasCells = hasCells;
				this.m_Parent = parent;
			}

			#region Properties

			public int RowIndex { get { return _Row.RowIndex; } }

			public bool IsEmpty { get { return _Row.IsEmpty; } }

			public bool IsNotEmpty { get { return _Row.IsNotEmpty; } }

			#endregion

			/// <summary>
			/// Start columns are offsets from the range's ColBegin. For example, with ColBegin 3
			/// and startCol 2, the absolute start column is 5.
			/// </summary>
			protected int _StartCol(int startCol)
			{
				return m_Parent.m_ColBegin + startCol;
			}

			/// <summary>
			/// End columns of zero or less count back from ColEnd: 0 gives ColEnd and -1 gives
			/// ColEnd - 1. Positive values are offsets from ColBegin. For example, with ColBegin 3
			/// and endCol 2, the result is 5.
			/// </summary>
			protected int _EndCol(int endCol)
			{
				// If the end column is negative or zero, it means it's relative to its max
				if (endCol <= 0)
					return m_Parent.m_ColEnd + endCol;
				return m_Parent.m_ColBegin + endCol;
			}
		}

		/// <summary>
		/// Non-sparse row of the sparse matrix
		/// </summary>
		public class Row : BaseRow
		{
			/// <summary>
			/// Sparse Matrix Row
			/// </summary>
			/// <param name="parent"></param>
			/// <param name="rowIndex"></param>
			/// <param name="hasCells"></param>
			internal Row(IterationRange parent, int rowIndex, bool hasCells)
				: base(parent, rowIndex, hasCells)
			{
				this._Row.AllowNonSparseCalls = true;
			}

			public SparseArray<TValue> AsSparseRow()
			{
				// (0, 0) maps to ColBegin..ColEnd, the whole column span of the range.
				return AsSparseRow(0, 0);
			}

			public SparseArray<TValue> AsSparseRow(int startCol, int endCol)
			{
				return _Row.AsSparseRow(_StartCol(startCol), _EndCol(endCol));
			}

			public ListDictionary<int, TValue> GetSparseCells()
			{
				return GetSparseCells(0, 0);
			}

			public ListDictionary<int, TValue> GetSparseCells(int startCol, int endCol)
			{
				return _Row.GetSparseCells(_StartCol(startCol), _EndCol(endCol));
			}

			public ListDictionary<int, TValue> GetCells()
			{
				return GetCells(0, 0);
			}

			public ListDictionary<int, TValue> GetCells(int startCol, int endCol)
			{
				return _Row.GetCells(_StartCol(startCol), _EndCol(endCol));
			}

			public List<TValue> GetValues()
			{
				return GetValues(0, 0);
			}

			public List<TValue> GetValues(int startCol, int endCol)
			{
				return _Row.GetValues(_StartCol(startCol), _EndCol(endCol));
			}

			public IEnumerable<KeyValuePair<int, TValue>> EnumerateCells()
			{
				return EnumerateCells(0, 0);
			}

			public IEnumerable<KeyValuePair<int, TValue>> EnumerateCells(int startCol, int endCol)
			{
				return _Row.EnumerateCells(_StartCol(startCol), _EndCol(endCol));
			}

			public IEnumerable<TValue> EnumerateValues()
			{
				return EnumerateValues(0, 0);
			}
			public IEnumerable<TValue> EnumerateValues(int startCol, int endCol)
			{
				return _Row.EnumerateValues(_StartCol(startCol), _EndCol(endCol));
			}
		}

		/// <summary>
		/// Sparse row of the sparse matrix
		/// </summary>
		public class SparseRow : BaseRow
		{
			/// <summary>
			/// Sparse Matrix Sparse Row
			/// </summary>
			/// <param name="parent"></param>
			/// <param name="rowIndex"></param>
			internal SparseRow(IterationRange parent, int rowIndex)
				: base(parent, rowIndex, true)
			{
			}

			public SparseArray<TValue> AsSparseRow()
			{
				return AsSparseRow(0, 0);
			}

			public SparseArray<TValue> AsSparseRow(int startCol, int endCol)
			{
				return _Row.AsSparseRow(_StartCol(startCol), _EndCol(endCol));
			}

			public ListDictionary<int, TValue> GetSparseCells()
			{
				return GetSparseCells(0, 0);
			}

			public ListDictionary<int, TValue> GetSparseCells(int startCol, int endCol)
			{
				return _Row.GetSparseCells(_StartCol(startCol), _EndCol(endCol));
			}
		}

		/// <summary>
		/// This is the common base of the row iterators. It needs a parameterless constructor
		/// because of the new() constraint in IteratorEnumerable, and Init must run before
		/// MoveNext.
		/// </summary>
		private abstract class BaseIterator : IDisposable
		{
			protected IterationRange m_Parent;
			private SparseArray<TValue>.EnumeratorValidator m_Validator;

			protected SparseMatrix<TValue> _Owner { get { return m_Parent.m_Parent; } }

			protected Int32 _StartRow { get { return m_Parent.m_RowBegin; } }
			protected Int32 _EndRow { get { return m_Parent.m_RowEnd; } }

			internal void Init(IterationRange parent)
			{
				this.m_Parent = parent;
				// The validator is bound to the underlying array at Init time and checked on every
				// MoveNext.
				this.m_Validator = new SparseArray<TValue>.EnumeratorValidator(_Owner.m_underlyingArray);
				_Init();
			}

			protected abstract void _Init();

			protected void _Validate()
			{
				m_Validator.Validate();
			}

			public virtual void Dispose()
			{
				if (m_Validator != null)
				{
					m_Validator.Dispose();
					m_Validator = null;
				}
			}
		}

		private class RowIterator : BaseIterator, IEnumerator<Row>
		{
			#region Fields and properties

			/// <summary>
			/// This walks every row from the range start to the range end, empty or not, flagging
			/// the rows that hold cells.
			/// </summary>
			private Boolean m_InitialState = true;
			private int m_RowIndex = Int32.MinValue;
			private bool m_CurrentNonEmpty;
			private List<Int32> m_NonEmptyRows;
			private int m_IndexOfCurrentNonEmptyRow = -1;

			protected override void _Init()
			{
				// The list of non-empty rows is a snapshot taken at Init. Cells added later are
				// not reflected in it.
				m_NonEmptyRows = _Owner.GetNonEmptyRows();
				Reset();
			}

			#endregion

			private Row _Current
			{
				get { return new Row(m_Parent, m_RowIndex, m_CurrentNonEmpty); }
			}

			public Row Current
			{
				get { return _Current; }
			}

			Object System.Collections.IEnumerator.Current
			{
				get { return _Current; }
			}
			
			public override void Dispose()
			{
				base.Dispose();
			}

			/// <summary>
			/// On the first call the iterator moves to the start row. After that it advances by one
			/// row per call.
			/// </summary>
			public bool MoveNext()
			{
				_Validate();
				if (m_InitialState)
				{
					m_RowIndex = _StartRow;
					m_InitialState = false;
				}
				else
				{
					m_RowIndex++; // actually it's going to be initialized the first time to m_Min; so first m_RowIndex is m_Min
				}
				// The list is walked in step with the row index. This relies on GetNonEmptyRows
				// being in ascending order.
				while (m_IndexOfCurrentNonEmptyRow < m_NonEmptyRows.Count - 1 && m_NonEmptyRows[m_IndexOfCurrentNonEmptyRow + 1] < m_RowIndex)
					m_IndexOfCurrentNonEmptyRow++;
				if (m_IndexOfCurrentNonEmptyRow < m_NonEmptyRows.Count - 1 && m_RowIndex == m_NonEmptyRows[m_IndexOfCurrentNonEmptyRow + 1])
				{
					m_IndexOfCurrentNonEmptyRow++;
					m_CurrentNonEmpty = true;
				}
				else
				{
					m_CurrentNonEmpty = false;
				}
				// The iterator returns false once the row index passes the range end.
				return m_RowIndex <= this._EndRow;
			}

			public void Reset()
			{
				// We're going to initialize in the first MoveNext() call. The competing semantics of "Current" as row index and data pose quite the problem here with large values.
				this.m_RowIndex = Int32.MinValue;
				m_IndexOfCurrentNonEmptyRow = -1;
				m_InitialState = true;
			}
		}

		/// <summary>
		/// This yields only rows that hold cells, taken from the snapshot and limited to the range.
		/// </summary>
		private class SparseRowIterator : BaseIterator, IEnumerator<SparseRow>
		{
			#region Fields and properties

			private int m_IndexOfRow = -1;
			private List<Int32> m_NonEmptyRows;

			#endregion

			protected override void _Init()
			{
				m_NonEmptyRows = _Owner.GetNonEmptyRows();
				Reset();
			}

			private SparseRow _Current
			{
				get { return new SparseRow(m_Parent, m_NonEmptyRows[m_IndexOfRow]); }
			}

			public SparseRow Current
			{
				get { return _Current; }
			}

			Object System.Collections.IEnumerator.Current
			{
				get { return _Current; }
			}

			public override void Dispose()
			{
				base.Dispose();
			}

			public bool MoveNext()
			{
				_Validate();
				m_IndexOfRow++;
				if (m_IndexOfRow >= m_NonEmptyRows.Count)
					return false;
				// Iteration stops at the first non-empty row past the range end. This relies on
				// the list being ascending.
				return m_NonEmptyRows[m_IndexOfRow] <= this._EndRow;
			}

			public void Reset()
			{
				// The iterator is positioned just before the first non-empty row at or after the
				// start row. If there is none, it sits at Count - 1, so MoveNext returns false.
				// For example, with rows [2, 5, 9] and start row 4, the index becomes 0, and the
				// first MoveNext yields row 5.
				this.m_IndexOfRow = m_NonEmptyRows.Count - 1;
				for (int i = 0; i < m_NonEmptyRows.Count; i++)
				{
					if (m_NonEmptyRows[i] >= _StartRow)
					{
						this.m_IndexOfRow = i - 1;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Each GetEnumerator builds a new iterator, so every enumeration takes a fresh snapshot
		/// and gets a fresh validator.
		/// </summary>
		private class IteratorEnumerable<TIterator, TRow> :
			IEnumerable<TRow>
			where TIterator : BaseIterator, IEnumerator<TRow>, new()
			where TRow : BaseRow
		{
			private IterationRange m_Parent;

			internal IteratorEnumerable(IterationRange parent)
			{
				this.m_Parent = parent;
			}

			public IEnumerator<TRow> GetEnumerator()
			{
				return _CreateIterator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return _CreateIterator();
			}

			private TIterator _CreateIterator()
			{
				TIterator ret = new TIterator();
				ret.Init(this.m_Parent);
				return ret;
			}
		}

		/// <summary>
		/// Represents a range in the sparse matrix, bounded by a starting row, ending row, starting column and ending column
		/// </summary>
		/// <remarks>Since the sparse matrix has theoretically infinite elements, you can obtain iterators only to this range</remarks>
		public class IterationRange
		{
			/// <summary>
			/// These bounds are stored exactly as given and are not checked here. Bad columns
			/// surface later, through _ToLinearIndex.
			/// </summary>
			internal SparseMatrix<TValue> m_Parent;
			internal Int32 m_RowBegin;
			internal Int32 m_RowEnd;
			internal Int32 m_ColBegin;
			internal Int32 m_ColEnd;

			/// <summary>
			/// Enumerates through the rows within this range.
			/// </summary>
			/// <returns></returns>
			/// <remarks>The iterator will pass through all rows</remarks>
			public IEnumerable<Row> Enumerate()
			{
				return new IteratorEnumerable<RowIterator, Row>(this);
			}

			/// <summary>
			/// Enumerates through the non-empty rows within this range
			/// </summary>
			/// <returns></returns>
			/// <remarks>Only the rows that contain any cells are passed through the iterator</remarks>
			public IEnumerable<SparseRow> EnumerateSparse()
			{
				return new IteratorEnumerable<SparseRowIterator, SparseRow>(this);
			}
		}

		/// <summary>
		/// IterateRange takes its arguments in the order rowBegin, colBegin, rowEnd, colEnd.
		/// </summary>
		public IterationRange IterateAll()
		{
			return IterateRange(m_MinRowIndex, m_MinColIndex, m_MaxRowIndex, m_MaxColIndex);
		}

		/// <summary>
		/// Sets up for iteration through the specified row (all columns from MinCol to MaxCol)
		/// </summary>
		/// <param name="rowIndex">Row index</param>
		public IterationRange IterateRow(Int32 rowIndex)
		{
			return IterateRows(rowIndex, rowIndex);
		}

		/// <summary>
		/// Sets up for iteration through the specified rows (all columns from MinCol to MaxCol)
		/// </summary>
		/// <param name="rowBegin">Starting row</param>
		/// <param name="rowEnd">Ending row</param>
		public IterationRange IterateRows(Int32 rowBegin, Int32 rowEnd)
		{
			return IterateRange(rowBegin, m_MinColIndex, rowEnd, m_MaxColIndex);
		}

		public IterationRange IterateRow(Int32 rowIndex, Int32 colBegin, Int32 colEnd)
		{
			return IterateRange(rowIndex, colBegin, rowIndex, colEnd);
		}

		public IterationRange IterateColumn(Int32 colIndex)
		{
			return IterateColumns(colIndex, colIndex);
		}

		public IterationRange IterateColumns(Int32 colBegin, Int32 colEnd)
		{
			return IterateRange(m_MinRowIndex, colBegin, m_MaxRowIndex, colEnd);
		}

		public IterationRange IterateColumn(Int32 colIndex, Int32 rowBegin, Int32 rowEnd)
		{
			return IterateRange(rowBegin, colIndex, rowEnd, colIndex);
		}

		/// <summary>
		/// Sets up for iteration through a specified range
		/// </summary>
		/// <param name="rowBegin">Starting row</param>
		/// <param name="colBegin">Starting column</param>
		/// <param name="rowEnd">Ending row</param>
		/// <param name="colEnd">Ending column</param>
		public IterationRange IterateRange(Int32 rowBegin, Int32 colBegin, Int32 rowEnd, Int32 colEnd)
		{
			// This only records the bounds. No data is read until one of the enumerables is
			// enumerated.
			return new IterationRange
			{
				m_Parent = this,
				m_RowBegin = rowBegin,
				m_ColBegin = colBegin,
				m_RowEnd = rowEnd,
				m_ColEnd = colEnd
			};
		}
	}
}
