using System;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using EVRIVIK.Logging;

namespace EVRIVIK.Web
{
    public static class GeneralTools
    {
        /// <summary>
        /// Writes a script tag with the given id, loading url when one is given and holding code
        /// otherwise. It goes into ctrlParent when given, else it is rendered to writer. Returns
        /// false when nothing was written or ctrlParent already holds a script with that id.
        /// </summary>
        public static bool CreateScriptBlock(string id, string code, string url, Control ctrlParent, HtmlTextWriter writer)
        {
            HtmlGenericControl script = new HtmlGenericControl("script");
            script.Attributes["id"] = id;
            script.Attributes["type"] = "text/javascript";
            if (!String.IsNullOrEmpty(url)) script.Attributes["src"] = url;
            script.InnerHtml = code;
            if (ctrlParent != null)
            {
                if (ctrlParent.Controls.OfType<HtmlGenericControl>().Any(c => c.Attributes["id"] == id)) return false;
                ctrlParent.Controls.Add(script);
                return true;
            }
            if (writer == null) return false;
            script.RenderControl(writer);
            return true;
        }

        /// <summary>
        /// The web application's class (the one derived from HttpApplication) in the assembly, or null.
        /// </summary>
        public static Type HttpApplication(Assembly asm)
        {
            return asm.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(System.Web.HttpApplication)));
        }
    }

    /// <summary>
    /// Usage of the framework subsystems that a web application keeps alive: the logging channels
    /// and the exception tracing.
    /// </summary>
    public static class General
    {
        public static void AddUsage()
        {
            Singleton<LoggingChannel.Globals>.AddSubsystemUsage();
            Singleton<ExceptionInstrumentation>.AddSubsystemUsage();
        }

        public static void RemoveUsage()
        {
            Singleton<ExceptionInstrumentation>.RemoveSubsystemUsage();
            Singleton<LoggingChannel.Globals>.RemoveSubsystemUsage();
        }
    }
}
