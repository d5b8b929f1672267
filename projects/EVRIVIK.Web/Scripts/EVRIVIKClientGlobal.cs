using System.Web.UI;

namespace EVRIVIK.Web.Scripts
{
	/// <summary>
	/// Registers the shared client script libraries, embedded in this assembly, on a page. Each is
	/// registered once per page, however often it is asked for.
	/// </summary>
	public static class EVRIVIKClientGlobal
	{
		public static void EnableEVRIVIKGlobals(Page page) { Register(page, "EVRIVIKGlobals.js"); }

		public static void EnableMutex(Page page) { Register(page, "Mutex.js"); }

		public static void EnableJSTrace(Page page) { Register(page, "JSTrace.js"); }

		public static void EnableDateFunctions(Page page) { Register(page, "DateFunctions.js"); }

		private static void Register(Page page, string script)
		{
			page.ClientScript.RegisterClientScriptResource(typeof(EVRIVIKClientGlobal), typeof(EVRIVIKClientGlobal).Namespace + "." + script);
		}
	}
}
