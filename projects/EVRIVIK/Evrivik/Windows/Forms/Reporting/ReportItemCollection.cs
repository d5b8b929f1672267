using System;
using System.Collections;

namespace Evrivik.Windows.Forms.Reporting
{
	/// <summary>
	/// Represents a collection of report items
	/// </summary>
	public class ReportItemCollection : CollectionBase
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the item at the specified index
		/// </summary>
		public ReportItem this[int index]
		{
			get { return (ReportItem)InnerList[index]; }
			set { InnerList[index] = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Adds an item to the collection
		/// </summary>
		public int Add(ReportItem item)
		{
			return InnerList.Add(item);
		}

		/// <summary>
		/// Removes the specified item from the cell collection
		/// </summary>
		public void Remove(ReportItem item)
		{
			InnerList.Remove(item);
		}

		/// <summary>
		/// Sorts a copy by each item's CompareTo and refills the list, and the report draws items
		/// in that order. ArrayList.Sort is not stable, so items that compare equal may change
		/// places.
		/// </summary>
		public void Sort()
		{
			ArrayList sortedArr = new ArrayList(InnerList);
			sortedArr.Sort();
			InnerList.Clear();
			InnerList.AddRange(sortedArr);
		}
		#endregion
	}
}
