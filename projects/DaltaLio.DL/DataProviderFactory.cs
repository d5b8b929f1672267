/*
 * Builds, once per process, a registry of data providers found by scanning the DLLs in the
 * application base directory, keyed by each provider's UniqueName. The first access to Instance
 * runs the scan in the private constructor, and afterwards the query methods only read the map.
 * Source and target lists filter on reader and writer capabilities, and the corresponding-provider
 * lookups pair a reader with a writer through their class hierarchy. After scanning, a resolver
 * callback is registered that offers the providers' DLL folders when an assembly cannot be found.
 */
using DaltaLio.DL.DataAccess;
using static DaltaLio.Support.Instrumentation;
using EVRIVIK.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DaltaLio.DL
{
	public class DataProviderFactory
	{
		private static DataProviderFactory s_Factory;

		private Dictionary<string, DataAccessProvider> m_mapProviders = new Dictionary<string, DataAccessProvider>();

		private string[] m_ExtraAssemblyFolders;

		public static DataProviderFactory Instance
		{
			get
			{
				if (s_Factory == null)
				{
					s_Factory = new DataProviderFactory();
				}
				return s_Factory;
			}
		}

		private DataProviderFactory()
		{
			LoadProviders();
		}

		private void LoadProviders()
		{
			try
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
				// Only the top directory is searched, with no recursion into subfolders.
				FileInfo[] files = directoryInfo.GetFiles("*.dll");
				foreach (FileInfo fileInfo in files)
				{
					// A file that cannot be loaded, or whose exported types cannot be read, is
					// skipped without logging.
					try
					{
						Assembly assembly = Assembly.LoadFile(fileInfo.FullName);
						Type[] exportedTypes = assembly.GetExportedTypes();
						foreach (Type type in exportedTypes)
						{
							if (!type.IsClass || type.IsAbstract || !type.IsSubclassOf(typeof(DataAccessProvider)))
							{
								continue;
							}
							try
							{
								// Needs a public parameterless constructor. When none exists,
								// GetConstructor yields null, the call throws, and the inner catch
								// skips just that type.
								DataAccessProvider dataAccessProvider = (DataAccessProvider)type.GetConstructor(new Type[0]).Invoke(new object[0]);
								if (!dataAccessProvider.CanRun)
								{
									continue;
								}
								if (m_mapProviders.ContainsKey(dataAccessProvider.UniqueName))
								{
									DataAccessProvider dataAccessProvider2 = m_mapProviders[dataAccessProvider.UniqueName];
									// Higher priority wins and ties keep the first one found. An
									// existing provider with priority 1 is replaced by a newcomer
									// with 2 but kept against another with 1.
									if (dataAccessProvider.OverridePriority > dataAccessProvider2.OverridePriority)
									{
										m_mapProviders[dataAccessProvider.UniqueName] = dataAccessProvider;
									}
								}
								else
								{
									m_mapProviders.Add(dataAccessProvider.UniqueName, dataAccessProvider);
								}
							}
							catch (Exception)
							{
							}
						}
					}
					catch (Exception)
					{
					}
				}
				// Registered after the scan so the folder callback sees the complete map.
				EVRIVIK.Reflection.AssemblyAssistant.SubscribeToResolveAssemblies(ProviderAssemblyFoldersDelegate);
				Trace.Write("Lifetime", "Loaded providers", delegate(LoggingChannel.Buffer buffer)
				{
					foreach (KeyValuePair<string, DataAccessProvider> mapProvider in m_mapProviders)
					{
						buffer.WriteLine(mapProvider.Key);
					}
				});
			}
			catch (Exception ex)
			{
				Support.Instrumentation.Exception(ex, "");
			}
		}

		public DataAccessProvider GetDataProvider(string strProviderUniqueName)
		{
			if (!m_mapProviders.ContainsKey(strProviderUniqueName))
			{
				return null;
			}
			return m_mapProviders[strProviderUniqueName];
		}

		public List<DataAccessProvider> GetDataProviders()
		{
			List<DataAccessProvider> list = new List<DataAccessProvider>();
			foreach (DataAccessProvider value in m_mapProviders.Values)
			{
				list.Add(value);
			}
			return list;
		}

		public List<DataAccessProvider> GetSourceProviders()
		{
			List<DataAccessProvider> list = new List<DataAccessProvider>();
			foreach (DataAccessProvider value in m_mapProviders.Values)
			{
				if (value.ProviderCapabilities.IsReader)
				{
					list.Add(value);
				}
			}
			return list;
		}

		public List<DataAccessProvider> GetTargetProviders()
		{
			List<DataAccessProvider> list = new List<DataAccessProvider>();
			foreach (DataAccessProvider value in m_mapProviders.Values)
			{
				if (value.ProviderCapabilities.IsWriter)
				{
					list.Add(value);
				}
			}
			return list;
		}

		public DataAccessProvider GetCorrespondingReader(string wrtUniqueName)
		{
			DataAccessProvider dataProvider = GetDataProvider(wrtUniqueName);
			return GetCorrespondingReader(dataProvider);
		}

		/// <summary>
		/// A non-reader is paired with a reader when one class directly derives from the other, or
		/// when both share the same direct base other than DataAccessProvider. For example, a
		/// reader deriving from the writer's class matches because its BaseType equals the writer's
		/// type. The first match in dictionary order is returned, otherwise null.
		/// </summary>
		public DataAccessProvider GetCorrespondingReader(DataAccessProvider wrt)
		{
			if (wrt == null)
			{
				return null;
			}
			if (wrt.ProviderCapabilities.IsReader)
			{
				return wrt;
			}
			Type type = wrt.GetType();
			Type baseType = type.BaseType;
			foreach (DataAccessProvider sourceProvider in GetSourceProviders())
			{
				Type type2 = sourceProvider.GetType();
				Type baseType2 = type2.BaseType;
				if (type.Equals(baseType2) || type2.Equals(baseType))
				{
					return sourceProvider;
				}
				// Excluding DataAccessProvider keeps every pair of direct subclasses from counting
				// as siblings.
				if (!baseType.Equals(typeof(DataAccessProvider)) && baseType.Equals(baseType2))
				{
					return sourceProvider;
				}
			}
			return null;
		}

		public DataAccessProvider GetCorrespondingWriter(string rdrUniqueName)
		{
			DataAccessProvider dataProvider = GetDataProvider(rdrUniqueName);
			return GetCorrespondingWriter(dataProvider);
		}

		/// <summary>
		/// Mirrors GetCorrespondingReader with the roles swapped, searching only writers.
		/// </summary>
		public DataAccessProvider GetCorrespondingWriter(DataAccessProvider rdr)
		{
			if (rdr == null)
			{
				return null;
			}
			if (rdr.ProviderCapabilities.IsWriter)
			{
				return rdr;
			}
			Type type = rdr.GetType();
			Type baseType = type.BaseType;
			foreach (DataAccessProvider targetProvider in GetTargetProviders())
			{
				Type type2 = targetProvider.GetType();
				Type baseType2 = type2.BaseType;
				if (type2.Equals(baseType) || type.Equals(baseType2))
				{
					return targetProvider;
				}
				if (!baseType.Equals(typeof(DataAccessProvider)) && baseType2.Equals(baseType))
				{
					return targetProvider;
				}
			}
			return null;
		}

		public DataAccessProvider GetCorrespondingProvider(string provUniqueName)
		{
			return GetCorrespondingProvider(GetDataProvider(provUniqueName));
		}

		/// <summary>
		/// Reader is tested first, so a provider that is both reader and writer goes to
		/// GetCorrespondingWriter, which returns it unchanged. One with neither capability yields
		/// null.
		/// </summary>
		public DataAccessProvider GetCorrespondingProvider(DataAccessProvider prov)
		{
			if (prov == null)
			{
				return null;
			}
			if (prov.ProviderCapabilities.IsReader)
			{
				return GetCorrespondingWriter(prov);
			}
			if (prov.ProviderCapabilities.IsWriter)
			{
				return GetCorrespondingReader(prov);
			}
			return null;
		}

		/// <summary>
		/// ProviderName is used as the UniqueName key. An unregistered name gives null, and daInfo
		/// itself must not be null.
		/// </summary>
		public DAConnection GetConnection(DataAccessInfo daInfo)
		{
			if (m_mapProviders.ContainsKey(daInfo.ProviderName))
			{
				return m_mapProviders[daInfo.ProviderName].GetConnection(daInfo.ConnectionString);
			}
			return null;
		}

		private string[] ProviderAssemblyFoldersDelegate(string assemblyFullName, string assemblyExpectedFileName)
		{
			// Folder list is computed once and cached; providers registered later would not be
			// added. Every registered provider contributes its folders.
			if (m_ExtraAssemblyFolders == null)
			{
				List<string> list = new List<string>();
				// Providers returning null instead of an array are skipped. The same list is
				// returned whatever assembly is being resolved.
				foreach (DataAccessProvider targetProvider in GetDataProviders())
				{
					string[] providerDLLFolders = targetProvider.ProviderDLLFolders;
					if (providerDLLFolders != null)
					{
						list.AddRange(providerDLLFolders);
					}
				}
				m_ExtraAssemblyFolders = list.ToArray();
			}
			return m_ExtraAssemblyFolders;
		}
	}
}
