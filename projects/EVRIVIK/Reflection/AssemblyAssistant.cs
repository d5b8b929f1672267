/*
 * Finds assemblies on disk and the types or members in them that derive from or implement a given
 * base type, optionally filtered by attributes declared directly on them, and resolves types by
 * name. The string-based search fills a ReflectionOperation and hands it to
 * AppDomainCode<LoadClassInformation>.Run. Its MainThread loads files reflection-only and writes
 * type names back into the operation's result. The Type-based searches instead load files into the
 * current domain with LoadFrom. All file scans share one locked dictionary of paths that failed
 * with BadImageFormatException, so later scans skip them. It also hooks AppDomain.AssemblyResolve
 * so dependencies can be found through a caller-supplied resolver or folder list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using System.Web;

using EVRIVIK.Common;
using EVRIVIK.Instrumentation;
using EVRIVIK.IO;

namespace EVRIVIK.Reflection
{
    public class AssemblyAssistant
    {
        /// <summary>
        /// Process-wide set of file paths, and, from the reflection-only resolver, assembly display
        /// names, that failed with BadImageFormatException; only key presence matters, the stored
        /// value is always true, and entries are never removed, so a registered file stays skipped
        /// for the rest of the process.
        /// </summary>
        static Dictionary<string, bool> s_BadImage = new Dictionary<string, bool>();
        static object s_BadImageLock = new object();

        public static bool CanUseClass(Type tp)
        {
            return CanUseClass(tp, true);
        }

        public static bool CanUseClass(Type tp, bool bRecursive)
        {
            return CanUseAssembly(tp.Assembly, bRecursive);
        }

        public static bool CanUseAssembly(Assembly asm)
        {
            return CanUseAssembly(asm, /* bRecursive */ true);
        }

        public static bool CanUseAssembly(Assembly asm, bool bRecursive)
        {
            return CanUseAssembly(asm, bRecursive ? new List<string>() : null);
        }

        /// <summary>
        /// With a visited list, walks references depth-first and records each FullName before
        /// descending, so a cycle A -&gt; B -&gt; A ends when A is met again and returns true for
        /// it; with a null list only the direct references are loaded. The first reference that
        /// fails to load, for any reason, makes the whole result false.
        /// </summary>
        static bool CanUseAssembly(Assembly asm, List<string> lstVisitedAssemblies)
        {
            if (lstVisitedAssemblies != null)
            {
                if (lstVisitedAssemblies.Contains(asm.FullName))
                    return true;

                lstVisitedAssemblies.Add(asm.FullName);
            }

            AssemblyName[] arrAsmNames = asm.GetReferencedAssemblies();

            foreach (AssemblyName asmName in arrAsmNames)
            {
                try
                {
                    // Loads into the current domain, so a successful check leaves the referenced
                    // assembly loaded.
                    Assembly asmRef = Assembly.Load(asmName);

                    if (lstVisitedAssemblies != null)
                    {
                        if (! CanUseAssembly(asmRef, lstVisitedAssemblies))
                            return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        public static List<string> CollectAllClassesImplementingType(Type typeImplementationOf, bool acceptAbstract = false, string[] binLocations = null, string fileFilter = "*.dll;*.exe")
        {
            // Uses the base type's own file location and also searches the default root and bin
            // folders.
            return CollectAllClassesImplementingType(typeImplementationOf.FullName, typeImplementationOf.Assembly.Location, acceptAbstract, true, binLocations, fileFilter);
        }

        /// <summary>
        /// Returns full type names rather than Type objects; on failure it throws an
        /// InstrumentedException whose details carry the request values, so callers never get an
        /// empty list for an unresolved base type.
        /// </summary>
        public static List<string> CollectAllClassesImplementingType(string typeImplementationOf, string typeImplementationAssembly, bool acceptAbstract = false, bool useBaseDirectory = false, string[] binLocations = null, string fileFilter = "*.dll;*.exe")
        {
            ReflectionOperation ro = new ReflectionOperation();

            ro.Req.BinLocations = binLocations;
            ro.Req.TypeImplementationOf = typeImplementationOf;
            ro.Req.TypeImplementationAssembly = typeImplementationAssembly;
            ro.Req.FileFilter = fileFilter;
            ro.Req.AcceptAbstract = acceptAbstract;
            ro.Req.UseBaseDirectory = useBaseDirectory;

            AppDomainCode<LoadClassInformation>.Run(ro);

            // Res is filled by LoadClassInformation.MainThread; Resolved stays false on any
            // failure path there.
            if (ro.Res.Resolved)
            {
                return ro.Res.Types;
            }
            else
            {
                InstrumentedException iex = new InstrumentedException(ro.Res.ErrorMessage);

                iex.AddAdditionalDetailsEntry("Base type", typeImplementationOf);
                iex.AddAdditionalDetailsEntry("Base type assembly", typeImplementationAssembly);
                iex.AddAdditionalDetailsEntry("Search locations", binLocations.SafeJoin(","));
                iex.AddAdditionalDetailsEntry("Use base directory", useBaseDirectory.DisplayedAsBooleanYesNo());

                throw iex;
            }
        }

        public static List<Type> CollectAllImplementations(Type tpImplementationOf, bool acceptAbstract = false)
        {
            return CollectAllImplementations(tpImplementationOf, null, acceptAbstract);
        }

        /// <summary>
        /// Scans the default root and this assembly's folder, loading each matching file into the
        /// current domain; a null tpTypeAttribute means no attribute filter.
        /// </summary>
        public static List<Type> CollectAllImplementations(Type tpImplementationOf, Type tpTypeAttribute, bool acceptAbstract = false)
        {
            List<FileInfo> lstAsms = _AssembliesToSearch(null, /* useBaseDirectory */ true, "*.dll;*.exe");
            return _CollectAllImplementations(lstAsms, /* reflectionOnlyLoad */ false, tpImplementationOf, tpTypeAttribute, acceptAbstract);
        }

        /// <summary>
        /// Abstract types are always accepted here, because CollectMembers passes true to
        /// CollectTypes.
        /// </summary>
        public static List<MemberInfo> CollectAllImplementations(Type tpImplementationOf, Type tpTypeAttribute, Type tpMemberAttribute)
        {
            List<FileInfo> lstAsms = _AssembliesToSearch(null, /* useBaseDirectory */ true, "*.dll;*.exe");
            return _CollectAllImplementations(lstAsms, tpImplementationOf, tpTypeAttribute, tpMemberAttribute);
        }

        /// <summary>
        /// Returns the type from the first file, in search order, that defines it, or null when
        /// none does; the name must be in the form Assembly.GetType accepts.
        /// </summary>
        public static Type ResolveType(string typeToResolve)
        {
            List<FileInfo> lstAsms = _AssembliesToSearch(null, /* useBaseDirectory */ true, "*.dll;*.exe");
            return _ResolveType(lstAsms, /* reflectionOnlyLoad */ false, typeToResolve);
        }

        /// <summary>
        /// Folder order is the default root, then this assembly's folder when it differs, then each
        /// given location. Each ';'-separated filter is matched in the top level of each folder
        /// only. Duplicates are not removed, so a file in two listed folders appears twice.
        /// Example: two folders with "*.dll;*.exe" make four GetFiles calls.
        /// </summary>
        static List<FileInfo> _AssembliesToSearch(string[] locations, bool useBaseDirectory, string filterExpressions)
        {
            List<FileInfo> assemblies = new List<FileInfo>();
            List<DirectoryInfo> folders = new List<DirectoryInfo>();
            
            if (useBaseDirectory)
            {
                DirectoryInfo user_directory = new DirectoryInfo(FileUtils.DefaultRootLocation);
                string assembly_directory = Path.GetDirectoryName(typeof(AssemblyAssistant).Assembly.Location);
                DirectoryInfo bin_directory = new DirectoryInfo(FileUtils.NormalizePath(assembly_directory));

                folders.Add(user_directory);

                // Comparing FullName keeps the same folder from being listed twice when the bin
                // folder is the root.
                if (bin_directory.FullName != user_directory.FullName)
                    folders.Add(bin_directory);
            }

            if (locations.IsNotEmpty())
            {
                foreach (string l in locations)
                {
                    // A location that cannot be turned into a DirectoryInfo is dropped silently.
                    try
                    {
                        folders.Add(new DirectoryInfo(FileUtils.NormalizePath(l)));
                    }
                    catch
                    {
                    }
                }
            }


            foreach (DirectoryInfo folder in folders)
            {
                string[] filters = filterExpressions.Split(";");
                foreach (string filter in filters)
                {
                    // A missing or unreadable folder yields no files for that filter instead of
                    // failing the search.
                    try
                    {
                        FileInfo[] files = folder.GetFiles(filter, SearchOption.TopDirectoryOnly);
                        assemblies.AddRange(files);
                    }
                    catch
                    {
                    }
                }
            }

            return assemblies;
        }

        /// <summary>
        /// Reflection-only assemblies cannot have their custom attributes instantiated through
        /// GetCustomAttributes, so an attribute filter is refused up front, before any file is
        /// loaded.
        /// </summary>
        static List<Type> _CollectAllImplementations(List<FileInfo> assemblies, bool reflectionOnlyLoad, Type tpImplementationOf, Type tpTypeAttribute = null, bool acceptAbstract = false)
        {
            if (reflectionOnlyLoad && tpTypeAttribute != null)
                throw new InvalidOperationException("Implementations by attribute can be collected only from live assemblies.");

            List<Type> lstClasses = new List<Type>();

            foreach (FileInfo fi in assemblies)
            {
                if (_IsBadImageOrIgnored(fi.FullName))
                    continue;

                try
                {
                    // Exceptions other than BadImageFormatException, for example a GetTypes
                    // failure inside CollectTypes, skip this file without registering it, so it is
                    // tried again on the next call.
                    Assembly asm = reflectionOnlyLoad ? Assembly.ReflectionOnlyLoadFrom(fi.FullName) : Assembly.LoadFrom(fi.FullName);
                    if (asm != null)
                    {
                        CollectTypes(lstClasses, asm, tpImplementationOf, tpTypeAttribute, acceptAbstract);
                    }
                }
                catch (BadImageFormatException)
                {
                    // Only format errors are remembered; later scans then skip the file without
                    // attempting a load.
                    _RegisterToIgnore(fi.FullName);
                }
                catch
                {
                }
            }

            return lstClasses;
        }

        static List<MemberInfo> _CollectAllImplementations(List<FileInfo> assemblies, Type tpImplementationOf, Type tpTypeAttribute, Type tpMemberAttribute)
        {
            List<MemberInfo> lstMembers = new List<MemberInfo>();

            foreach (FileInfo fi in assemblies)
            {
                if (_IsBadImageOrIgnored(fi.FullName))
                    continue;

                try
                {
                    Assembly asm = Assembly.LoadFrom(fi.FullName);
                    if (asm != null)
                    {
                        CollectMembers(lstMembers, asm, tpImplementationOf, tpTypeAttribute, tpMemberAttribute);
                    }
                }
                catch (BadImageFormatException)
                {
                    _RegisterToIgnore(fi.FullName);
                }
                catch
                {
                }
            }

            return lstMembers;
        }

        /// <summary>
        /// Stops at the first file that defines the name; files that fail to load are skipped just
        /// as in the collection scans.
        /// </summary>
        static Type _ResolveType(List<FileInfo> assemblies, bool reflectionOnlyLoad, string typeToResolve)
        {
            foreach (FileInfo fi in assemblies)
            {
                if (_IsBadImageOrIgnored(fi.FullName))
                    continue;

                try
                {
                    Assembly asm = reflectionOnlyLoad ? Assembly.ReflectionOnlyLoadFrom(fi.FullName) : Assembly.LoadFrom(fi.FullName);
                    if (asm != null)
                    {
                        Type tp = asm.GetType(typeToResolve);
                        if (tp != null)
                            return tp;
                    }
                }
                catch (BadImageFormatException)
                {
                    _RegisterToIgnore(fi.FullName);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// The lock makes this lookup consistent with registrations done on other threads; the out
        /// value is ignored.
        /// </summary>
        static bool _IsBadImageOrIgnored(string fullName)
        {
            lock (s_BadImageLock)
            {
                bool ignoreIt;

                return s_BadImage.TryGetValue(fullName, out ignoreIt);
            }
        }

        /// <summary>
        /// Writing the key again for an already registered name is harmless; each registration is
        /// traced.
        /// </summary>
        static void _RegisterToIgnore(string fullName)
        {
            lock (s_BadImageLock)
            {
                Trace.WriteLine("Attempt to load bad image or instructed to ignore: " + fullName);
                s_BadImage[fullName] = true;
            }
        }

        public static List<Type> CollectAssemblyImplementations(Type tpImplementationOf, Assembly asm = null, bool acceptAbstract = false)
        {
            return CollectAssemblyImplementations(tpImplementationOf, null, asm, acceptAbstract);
        }

        /// <summary>
        /// Searches a single assembly, by default the base type's own, with no file scan and no
        /// bad-image cache, so a GetTypes failure propagates to the caller.
        /// </summary>
        public static List<Type> CollectAssemblyImplementations(Type tpImplementationOf, Type tpTypeAttribute, Assembly asm = null, bool acceptAbstract = false)
        {
            if (asm == null)
                asm = tpImplementationOf.Assembly;

            List<Type> lstClasses = new List<Type>();

            CollectTypes(lstClasses, asm, tpImplementationOf, tpTypeAttribute, acceptAbstract);

            return lstClasses;
        }

        /// <summary>
        /// Same single-assembly search as above, returning matching methods and properties instead
        /// of types.
        /// </summary>
        public static List<MemberInfo> CollectAssemblyImplementations(Type tpImplementationOf, Type tpTypeAttribute, Type tpMemberAttribute, Assembly asm = null)
        {
            if (asm == null)
                asm = tpImplementationOf.Assembly;

            List<MemberInfo> lstClasses = new List<MemberInfo>();

            CollectMembers(lstClasses, asm, tpImplementationOf, tpTypeAttribute, tpMemberAttribute);

            return lstClasses;
        }

        /// <summary>
        /// Both delegates receive the requested display name and the expected file name, built as
        /// the simple name plus ".dll"; the folders delegate returns folders to probe, the resolver
        /// returns an assembly or null.
        /// </summary>
        public delegate string[] AssemblyFoldersDelegate(string assemblyFullName, string assemblyExpectedFileName);
        public delegate Assembly AssemblyResolver(string assemblyFullName, string assemblyExpectedFileName);

        /// <summary>
        /// Only one resolver and one folder delegate are held; a later Subscribe call replaces the
        /// earlier ones.
        /// </summary>
        static AssemblyResolver s_ARDelegate;
        static AssemblyFoldersDelegate s_AFDelegate;

        /// <summary>
        /// A type passes when it is assignable to tpImplementationOf and is not abstract unless
        /// acceptAbstract is set; interfaces count as abstract, and the base type itself passes if
        /// concrete. Example: for base IFoo, a concrete Bar : IFoo is added, an abstract Baz : IFoo
        /// is skipped by default. The attribute check uses inherit false, so the attribute must be
        /// declared on the type itself.
        /// </summary>
        static void CollectTypes(List<Type> lst, Assembly asm, Type tpImplementationOf, Type tpTypeAttribute, bool acceptAbstract = false)
        {
            Type[] arrTypes = asm.GetTypes();
            foreach (Type tpToken in arrTypes)
            {
                bool bFound = true;
                if (tpImplementationOf != null)
                {
                    if (!tpImplementationOf.IsAssignableFrom(tpToken) ||
                        (!acceptAbstract && tpToken.IsAbstract))
                        bFound = false;
                }

                if (bFound && tpTypeAttribute != null)
                {
                    object[] attributeArray = tpToken.GetCustomAttributes(tpTypeAttribute, false);

                    if (attributeArray.IsNullOrEmpty())
                        bFound = false;
                }

                if (bFound)
                    lst.Add(tpToken);
            }
        }

        /// <summary>
        /// Without DeclaredOnly, inherited visible members are returned too, so a member declared
        /// on a shared base can be added once per matching subtype. With a null member attribute
        /// every method, including property accessors such as get_X, is added alongside the
        /// properties.
        /// </summary>
        static void CollectMembers(List<MemberInfo> members, Assembly asm, Type tpImplementationOf, Type tpTypeAttribute, Type tpMemberAttribute)
        {
            List<Type> lsttps = new List<Type>();
            CollectTypes(lsttps, asm, tpImplementationOf, tpTypeAttribute, /* bAcceptAbstract */ true);

            foreach (Type tp in lsttps)
            {
                MethodInfo[] methods = tp.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                PropertyInfo[] properties = tp.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MethodInfo m in methods)
                {
                    bool bFound = true;

                    if (tpMemberAttribute != null)
                    {
                        object[] attributeArray = m.GetCustomAttributes(tpMemberAttribute, false);

                        if (attributeArray.IsNullOrEmpty())
                            bFound = false;
                    }

                    if (bFound)
                        members.Add(m);
                }

                foreach (PropertyInfo p in properties)
                {
                    bool bFound = true;

                    if (tpMemberAttribute != null)
                    {
                        object[] attributeArray = p.GetCustomAttributes(tpMemberAttribute, false);

                        if (attributeArray.IsNullOrEmpty())
                            bFound = false;
                    }

                    if (bFound)
                        members.Add(p);
                }
            }
        }

        /// <summary>
        /// Returns null both when the type is absent and when GetType throws.
        /// </summary>
        private static Type GetTypeFromAssembly(Assembly asm, string typeToResolve)
        {
            try
            {
                return asm.GetType(typeToResolve);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Stores the resolver that CurrentDomain_AssemblyResolve calls for names not already
        /// loaded, then attaches that handler to the current domain.
        /// </summary>
        public static void SubscribeToResolveAssemblies(AssemblyResolver resolveDelegate)
        {
            s_ARDelegate = resolveDelegate;

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Routes resolution through AssemblyResolverInFolders, which probes the folders this
        /// delegate returns.
        /// </summary>
        public static void SubscribeToResolveAssemblies(AssemblyFoldersDelegate resolveFoldersDelegate)
        {
            s_ARDelegate = AssemblyResolverInFolders;
            s_AFDelegate = resolveFoldersDelegate;

            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Probes each returned folder in order for the expected file name and returns the first
        /// file that loads. A bad image is registered and skipped, any other load failure moves on
        /// to the next folder. Returns null when no folder delegate is set, it returns no folders,
        /// or no file loads.
        /// </summary>
        static Assembly AssemblyResolverInFolders(string assemblyFullName, string assemblyExpectedFileName)
        {
            if (s_AFDelegate != null)
            {
                string[] arrFolders = s_AFDelegate(assemblyFullName, assemblyExpectedFileName);

                if (arrFolders.IsNullOrEmpty())
                    return null;

                foreach (string folder in arrFolders)
                {
                    string normalizedFolder = FileUtils.NormalizePath(folder);
                    string path = Path.Combine(normalizedFolder, assemblyExpectedFileName);

                    if (_IsBadImageOrIgnored(path))
                        continue;

                    if (File.Exists(path))
                    {
                        try
                        {
                            return Assembly.LoadFrom(path);
                        }
                        catch (BadImageFormatException)
                        {
                            _RegisterToIgnore(path);
                            continue;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                }
            }

            return null;
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var s = args.Name;

            // do not intercept resources
            if (s.Contains(".resources")) return null;

            // dependency assembly already loaded?
            Assembly found = null;
            Assembly[] arr = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in arr)
            {
                // Exact string comparison, so a loaded assembly whose display name differs in any
                // part, such as version, does not match.
                if (asm.FullName == s)
                {
                    found = asm;
                    break;
                }
            }

            // dependency assembly already loaded?
            if (found != null)
                return found;

            if (s_ARDelegate == null)
                return null;

            string[] parts = s.Split(',');
            string name = parts[0];
            string filename = name + ".dll";

            return s_ARDelegate(s, filename);
        }

        public static Assembly GetCallerAssembly()
        {
            var tr = new StackTrace();
            // The result is the assembly of the declaring type of the method this stack walk
            // finds, so it depends on the call chain at the moment of the call.
            MethodBase mb = tr.GetCallerOutsideOfAssembly(typeof(Version), 0);

            return mb.DeclaringType.Assembly;
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame in the stack trace that GetCallerAssembly
        /// inspects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Assembly GetApplicationAssembly()
        {
            // Priority is the web assembly, then the entry assembly, then the caller's assembly;
            // GetEntryAssembly can return null when the process was not started from a managed
            // executable.
            Assembly cAssembly = Assembly.GetEntryAssembly();

            Assembly wAssembly = null;
            // Any exception from reading the web assembly is swallowed, so non-web hosts fall
            // through to the entry assembly.
            try
            {
                wAssembly = ContextInstrumentation.WebAssembly;
            }
            catch
            {
            }

            var o2 = wAssembly ?? cAssembly;
            if (o2 == null)
            {
                o2 = GetCallerAssembly();
            }

            return o2;
        }

        /// <summary>
        /// Provide execution assembly when debugging informatino is not available
        /// </summary>
        internal static Assembly _GetWebApplicationAssembly(HttpContext context)
        {
            // In ASP.NET the application instance is of a class generated in the "ASP" namespace
            // that derives from the application's own class. Walking base types until the
            // namespace changes reaches that class, for example ASP.global_asax leads to its
            // non-ASP base type and that type's assembly.
            object application = context.ApplicationInstance;
            if (application == null)
            {
                return null;
            }

            Type aType = application.GetType();

            while (aType != null && aType != typeof(object) && aType.Namespace == "ASP")
            {
                aType = aType.BaseType;
            }

            return aType.Assembly;
        }

        /// <summary>
        /// Currently this uses AppDomain to retrieve currently loaded assemblies.
        /// </summary>
        /// <returns></returns>
        public static List<Assembly> GetLoadedAssemblies()
        {
            // Returns a new list filled at call time, so assemblies loaded later do not appear in
            // it.
            var retVal = new List<Assembly>();
            retVal.AddRange(AppDomain.CurrentDomain.GetAssemblies());

            return retVal;
        }

        public static Type GetClrType<T>() { return typeof(T); }

        public static List<PropertyInfo> GetPropertiesOfType(Type tpEntity, Type tpProperty)
        {
            // The parameterless GetProperties returns public instance and static properties only;
            // matching is by exact type, so a property of a derived type or of int? does not match
            // a request for int.
            var properties = tpEntity.GetProperties();
            var props = new List<PropertyInfo>();
            foreach (var propertyInfo in properties)
            {
                if (propertyInfo.PropertyType.Equals(tpProperty)) props.Add(propertyInfo);
            }

            return props;
        }

        /// <summary>
        /// Carries the search request into LoadClassInformation and its outcome back to
        /// CollectAllClassesImplementingType; the result holds only full type names as strings.
        /// </summary>
        internal class ReflectionOperation : AppDomainCode.CrossDomainStateInOut<ReflectionOperation.Request, ReflectionOperation.Result>
        {
            internal class Request : AppDomainCode.BaseRequest
            {
                public string TypeImplementationOf { get; set; }
                public string TypeImplementationAssembly { get; set; }
                public string[] BinLocations { get; set; }
                public string FileFilter { get; set; }
                public bool AcceptAbstract { get; set; }
                public bool UseBaseDirectory { get; set; }
            }

            /// <summary>
            /// Types starts empty and Resolved starts false; ErrorMessage is set only on the
            /// failure paths of MainThread.
            /// </summary>
            internal class Result : AppDomainCode.BaseResult
            {
                public void Add(string typeFullName)
                {
                    m_Types.Add(typeFullName);
                }

                public List<string> Types { get { return m_Types; } }

                List<string> m_Types = new List<string>();
                public bool Resolved { get; set; }
                public string ErrorMessage { get; set; }
            }
        }

        /// <summary>
        /// Performs the string-based search for AppDomainCode.Run, keeping the operation and file
        /// list in fields so the reflection-only resolve handler, an instance method, can probe the
        /// same files.
        /// </summary>
        internal class LoadClassInformation : AppDomainCode<LoadClassInformation>
        {
            ReflectionOperation m_RO;
            List<FileInfo> m_Assemblies;

            /// <summary>
            /// Steps: list candidate files; fail if none; attach the reflection-only resolve
            /// handler; preload every file; find the base type; collect its implementations
            /// reflection-only; write their names into the result. The handler is detached in the
            /// finally block even when a step throws.
            /// </summary>
            protected override void MainThread(AppDomainCode.CrossDomainState objectToFill)
            {
                m_RO = objectToFill as ReflectionOperation;

                m_Assemblies = AssemblyAssistant._AssembliesToSearch(m_RO.Req.BinLocations, m_RO.Req.UseBaseDirectory, m_RO.Req.FileFilter);

                // This message is also set when the folders exist but no file matches the filter.
                if (m_Assemblies.IsNullOrEmpty())
                {
                    m_RO.Res.Resolved = false;
                    m_RO.Res.ErrorMessage = "Cannot find specified locations";
                }
                else
                {
                    try
                    {
                        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);

                        // The loaded assemblies are discarded; the pass loads each file into the
                        // reflection-only context and registers bad images, so the later resolve
                        // and collect passes skip them.
                        foreach (FileInfo fi in m_Assemblies)
                        {
                            if (AssemblyAssistant._IsBadImageOrIgnored(fi.FullName))
                                continue;

                            try
                            {
                                Assembly asm = Assembly.ReflectionOnlyLoadFrom(fi.FullName);      // we need to use ReflectionOnlyLoadFrom to see assemblies for which reference is not satisfied
                            }
                            catch (BadImageFormatException)
                            {
                                AssemblyAssistant._RegisterToIgnore(fi.FullName);
                            }
                            catch
                            {
                            }
                        }

                        Type tpBase = null;

                        try
                        {
                            // When a base-type file path is given, the type is looked up only in
                            // that file; otherwise the first candidate file defining the name is
                            // used. Any exception leaves tpBase null and produces the failure
                            // message.
                            if (m_RO.Req.TypeImplementationAssembly.IsNotEmpty())
                            {
                                Assembly asmBaseType = Assembly.ReflectionOnlyLoadFrom(m_RO.Req.TypeImplementationAssembly);
                                tpBase = asmBaseType.GetType(m_RO.Req.TypeImplementationOf);
                            }
                            else
                            {
                                tpBase = AssemblyAssistant._ResolveType(m_Assemblies, /* reflectionOnlyLoad */ true, m_RO.Req.TypeImplementationOf);
                            }
                        }
                        catch
                        {
                        }

                        if (tpBase != null)
                        {
                            // No attribute filter is passed because _CollectAllImplementations
                            // throws for reflection-only loads with one.
                            List<Type> lst = AssemblyAssistant._CollectAllImplementations(m_Assemblies, /* reflectionOnlyLoad */ true, tpBase, null, m_RO.Req.AcceptAbstract);

                            foreach (Type tp in lst)
                            {
                                m_RO.Res.Add(tp.FullName);
                            }

                            m_RO.Res.Resolved = true;
                        }
                        else
                        {
                            m_RO.Res.Resolved = false;
                            m_RO.Res.ErrorMessage = "Cannot resolve the requested type";
                        }
                    }
                    finally
                    {
                        // Removing a new delegate instance works because delegate equality
                        // compares target and method, so the handler added above is detached.
                        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);
                    }
                }
            }

            /// <summary>
            /// Tries a load by display name first, unless that name was registered as bad. Then, if
            /// the event args expose RequestingAssembly, it probes that assembly's folder for the
            /// simple name with ".dll", then ".exe". Otherwise it scans the candidate files for one
            /// whose base name is a prefix of the requested name. Null lets the runtime report the
            /// failure.
            /// </summary>
            Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
            {
                // as we are in ReflectionOnlyLoad => we need to workaround the limitation which prevent loading from a base directory
                // where assembly is loaded using custom logic => we need to figure out the assemblies look up directory by call stack
                // for this case we cannot use the fact that CLR has saved mapping list between assembly names and previously loaded files
                // in order to fallback to automatic discovery, for that we are using conventional probing

                // the step is necessary for assemblies which are loaded using load context,
                // for which there was Assembly check in load context => this is the only way that we can disable bad image glitches
                try
                {
                    if (!AssemblyAssistant._IsBadImageOrIgnored(args.Name))
                        return Assembly.ReflectionOnlyLoad(args.Name);	// in this case we do not need to load from a file (because this assembly is located within process)
                }
                catch (BadImageFormatException)
                {
                    // Here the bad-image cache key is the assembly display name, not a file path.
                    AssemblyAssistant._RegisterToIgnore(args.Name);
                }
                catch
                {
                }

                // The property is looked up by reflection, so the code runs whether or not
                // ResolveEventArgs exposes it.
                PropertyInfo propRequestingAssembly = args.GetType().GetProperty("RequestingAssembly");
                if (propRequestingAssembly != null)
                {
                    Assembly asmRequesting = propRequestingAssembly.GetValue(args, null) as Assembly;
                    string directory = Path.GetDirectoryName(asmRequesting.Location);

                    int iComma = args.Name.IndexOf(",");
                    string baseName = (iComma > 0) ? args.Name.Left(iComma) : args.Name;
                    string path = Path.Combine(directory, baseName);

                    try
                    {
                        if (File.Exists(path + ".dll") && !AssemblyAssistant._IsBadImageOrIgnored(path + ".dll"))
                            return Assembly.ReflectionOnlyLoadFrom(path + ".dll");
                    }
                    catch (BadImageFormatException)
                    {
                        AssemblyAssistant._RegisterToIgnore(path + ".dll");
                    }
                    catch
                    {
                    }


                    // if loading as .DLL has failed then follow with loading as .EXE, this may happen due the procedure building .DLL
                    // files from discovered BIN files (while this search permit similar names => it will firtst find .DLL file
                    // which may have a bad format.

                    try
                    {
                        // Reached only when the ".dll" probe did not return an assembly.
                        if (File.Exists(path + ".exe") && !AssemblyAssistant._IsBadImageOrIgnored(path + ".exe"))
                            return Assembly.ReflectionOnlyLoadFrom(path + ".exe");
                    }
                    catch (BadImageFormatException)
                    {
                        AssemblyAssistant._RegisterToIgnore(path + ".exe");
                    }
                    catch
                    {
                    }
                }
                else
                {
                    foreach (FileInfo fi in m_Assemblies)
                    {
                        if (AssemblyAssistant._IsBadImageOrIgnored(fi.FullName))
                            continue;

                        string fileName = fi.Name;
                        string fileBaseName = Path.GetFileNameWithoutExtension(fileName);
                        // Prefix match: the first file in list order whose base name starts the
                        // requested name wins, so "Foo" would also match a request for "Foo.Bar,
                        // ...".
                        if (args.Name.StartsWith(fileBaseName))
                        {
                            try
                            {
                                return Assembly.ReflectionOnlyLoadFrom(fi.FullName);
                            }
                            catch (BadImageFormatException)
                            {
                                AssemblyAssistant._RegisterToIgnore(fi.FullName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                return null;
            }
        }
    }
}
