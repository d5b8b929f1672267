/*
 * Typed list of wizard pages built on CollectionBase; Add returns the new index, which
 * Wizard.AddPage passes back to its callers, and Contains compares pages by reference.
 */
using System.Collections;

namespace Evrivik.Windows.Forms
{
	public class WizardPageCollection : CollectionBase
	{
		public WizardPage this[int index] {
			get { return (WizardPage)List[index]; }
			set { List[index] = value; }
		}

		public int Add(WizardPage page)
		{
			return List.Add(page);
		}
		public void Remove(WizardPage page)
		{
			List.Remove(page);
		}
		public bool Contains(WizardPage page)
		{
			foreach (WizardPage p in List) if (p == page) return true;
			return false;
		}
		public void AddRange(WizardPage[] pages)
		{
			foreach (WizardPage page in pages) Add(page);
		}
	}
}
