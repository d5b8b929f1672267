using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EVRIVIK.Reflection
{
    /// <summary>
    /// An assembly's version with its texts: Prefix and Suffix are the informational version's
    /// text before and after the version number, Copyright is the assembly's copyright.
    /// </summary>
    public class Version : IComparable<Version>
    {
        private readonly System.Version m_Version;

        public Version(string version) : this(new System.Version(version)) { }

        public Version(System.Version version)
        {
            m_Version = version;
            Prefix = Suffix = Copyright = "";
        }

        /// <summary>
        /// The version of the assembly that calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Version Load() { return Load(AssemblyAssistant.GetCallerAssembly()); }

        public static Version Load(Type type) { return Load(type.Assembly); }

        public static Version Load(Assembly assembly)
        {
            var ret = new Version(assembly.GetName().Version);
            var info = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
            int pos = info == null ? -1 : info.InformationalVersion.IndexOf(ret.Full);
            if (pos >= 0)
            {
                ret.Prefix = info.InformationalVersion.Substring(0, pos).Trim();
                ret.Suffix = info.InformationalVersion.Substring(pos + ret.Full.Length).Trim();
            }
            var copyright = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute));
            if (copyright != null) ret.Copyright = copyright.Copyright;
            return ret;
        }

        /// <summary>
        /// The version of the application (web or entry assembly).
        /// </summary>
        public static Version LoadProcess() { return Load(AssemblyAssistant.GetApplicationAssembly()); }

        public string Prefix { get; private set; }
        public string Suffix { get; private set; }
        public string Copyright { get; private set; }

        public int Major { get { return m_Version.Major; } }

        public string Full { get { return m_Version.ToString(); } }

        /// <summary>
        /// Orders versions by major and minor only: 10.2 gives 10002.
        /// </summary>
        public int MajorMinorIndex { get { return m_Version.Major * 1000 + m_Version.Minor; } }

        /// <summary>
        /// Orders versions by major, minor and build: 4.5.2 gives 4005002, 4.5 gives 4005000.
        /// </summary>
        public int BuildIndex { get { return MajorMinorIndex * 1000 + Math.Max(m_Version.Build, 0); } }

        /// <summary>
        /// Major.Minor.Build with two-digit minor and build: 4.7.2 gives "4.07.02".
        /// </summary>
        public string PublicReleasePadded { get { return string.Format("{0}.{1:00}.{2:00}", m_Version.Major, m_Version.Minor, Math.Max(m_Version.Build, 0)); } }

        public string PublicReleaseFileNameSafe { get { return PublicReleasePadded.Replace('.', '_'); } }

        public int CompareTo(Version other) { return m_Version.CompareTo(other.m_Version); }

        public override string ToString() { return Full; }
    }
}
