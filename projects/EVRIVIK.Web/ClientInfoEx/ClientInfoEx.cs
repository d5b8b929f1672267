/*
 * Holds client-side details: a time zone offset and the browser window size.
 */
using System.Web;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Web.UI;

namespace EVRIVIK.Web.ClientInfoEx 
{
	public class ClientInfoEx
	{
		public int TimeZoneOffset;
		public Size BrowserDimensions;
	}
}
