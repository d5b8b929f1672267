/*
 * Turns the XML provider into a writer: reading is switched off, and multi-table writing is
 * allowed under the same license check.
 */
using EVRIVIK.Net.Internet;
using DaltaLio.Support;

namespace DaltaLio.DL.XML
{
	public class XMLWriterDataAccessProvider
		: XMLDataAccessProvider
	{
		protected override Capabilities _InitCapabilities()
		{
			Capabilities res = base._InitCapabilities();
			res.IsReader	= false;
			res.IsWriter	= License.Current.Mode == LicenseMode.Pro || License.Current.Mode >= LicenseMode.Trial;
			res.IsMultiTable=true;
			return res;
		}
	}
}
