using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using EVRIVIK.Reflection;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// What is known of the running process and of the current HTTP request, for log entries
    /// (heartbeats, exception traces) and for framework-dependent choices (TargetFrameworkInfo).
    /// </summary>
    public static class ContextInstrumentation
    {
        /// <summary>
        /// Where the HTTP context comes from; a web application (EVRIVIK.Web) installs its own.
        /// </summary>
        public static HttpContextProvider s_CtxProvider = new HttpContextProvider();

        private static TargetFrameworkInfo s_TargetFrameworkInfo;

        /// <summary>
        /// The web application's assembly, or null outside a web application.
        /// </summary>
        public static Assembly WebAssembly { get { return s_CtxProvider.GetWebAssembly(); } }

        /// <summary>
        /// The .NET Framework version the application targets, detected once.
        /// </summary>
        public static TargetFrameworkInfo TargetFrameworkInfo
        {
            get { return s_TargetFrameworkInfo ?? (s_TargetFrameworkInfo = new TargetFrameworkInfoProvider().Create()); }
        }

        public static string DumpVitalInformation()
        {
            StringBuilder sb = new StringBuilder();
            DumpVitalInformation(sb);
            return sb.ToString();
        }

        public static void DumpVitalInformation(StringBuilder sb)
        {
            Process process = Process.GetCurrentProcess();
            Assembly application = AssemblyAssistant.GetApplicationAssembly();
            sb.AppendLine("Vital Information:");
            sb.Append("\tMachine: ").AppendLine(Environment.MachineName);
            sb.Append("\tUser: ").Append(Environment.UserDomainName).Append('\\').AppendLine(Environment.UserName);
            sb.Append("\tProcess: ").Append(process.ProcessName).Append(" (").Append(process.Id).Append("), started ").AppendLine(process.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append("\tThread: ").Append(Thread.CurrentThread.ManagedThreadId).Append(' ').AppendLine(Thread.CurrentThread.Name);
            sb.Append("\tApplication: ").AppendLine(application != null ? application.FullName : "");
            sb.Append("\tBase directory: ").AppendLine(AppDomain.CurrentDomain.BaseDirectory);
            sb.Append("\tOS: ").Append(Environment.OSVersion).Append(Environment.Is64BitProcess ? " (64-bit process)" : " (32-bit process)").AppendLine();
            sb.Append("\tCLR: ").Append(Environment.Version).Append(", target framework ").AppendLine(TargetFrameworkInfo.TargetFramework);
            sb.Append("\tWorking set: ").Append(Environment.WorkingSet).Append(" bytes, managed heap ").Append(GC.GetTotalMemory(false)).AppendLine(" bytes");
        }

        /// <summary>
        /// The current HTTP request, or "" when there is none.
        /// </summary>
        public static string DumpHttpContext()
        {
            HttpContext ctx = s_CtxProvider.GetContext();
            if (ctx == null) return "";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("HTTP Context:");
            try
            {
                HttpRequest request = ctx.Request;
                sb.Append("\tUrl: ").Append(request.HttpMethod).Append(' ').AppendLine(request.RawUrl);
                sb.Append("\tClient: ").Append(request.UserHostAddress).Append(' ').AppendLine(request.UserAgent);
                sb.Append("\tUser: ").AppendLine(ctx.User != null ? ctx.User.Identity.Name : "");
            }
            catch (HttpException)
            {
                // The request is not available in this context (e.g. application start).
                sb.AppendLine("\tRequest is not available");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Gives ContextInstrumentation the current HTTP context; the default one is HttpContext.Current.
    /// </summary>
    public class HttpContextProvider
    {
        private Assembly m_WebAssembly;

        public virtual HttpContext GetContext()
        {
            return HttpContext.Current;
        }

        /// <summary>
        /// The web application's assembly, found from the first request seen and kept.
        /// </summary>
        public Assembly GetWebAssembly()
        {
            if (m_WebAssembly == null)
            {
                HttpContext ctx = GetContext();
                if (ctx != null) m_WebAssembly = AssemblyAssistant._GetWebApplicationAssembly(ctx);
            }
            return m_WebAssembly;
        }
    }
}
