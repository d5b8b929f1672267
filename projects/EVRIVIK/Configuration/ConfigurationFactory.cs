using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Configuration;

using EVRIVIK.Instrumentation;
using EVRIVIK.IO;
using EVRIVIK.Common;


namespace EVRIVIK.Configuration
{
	#region Configuration Factory

	[Serializable()]
	public class ConfigurationFactory
	{
		#region Configuration Locator
		/// <summary>
		/// The search list starts with the application folders in this order. The first match in
		/// LocateConfigurationFilePath wins, so the base directory is searched first.
		/// </summary>
		static ConfigurationFactory()
		{
			s_lstConfigurationFileLocations = new List<string>();
			s_Vars = null;
			s_Vars = new EnvironmentVariables();

			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.BaseDirectory);

			// Some of these AppDomain values may be null or empty. The lookup skips those entries.
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.RelativeSearchPath);
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase);
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.SetupInformation.CachePath);
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.SetupInformation.DynamicBase);
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.SetupInformation.PrivateBinPath);
			s_lstConfigurationFileLocations.Add(System.AppDomain.CurrentDomain.SetupInformation.ShadowCopyDirectories);

		}

		/// <summary>
		/// This list is static and shared, and nothing here guards it with a lock. Locations added
		/// at run time are searched after the defaults.
		/// </summary>
		private static List<string> s_lstConfigurationFileLocations;
		private static EnvironmentVariables s_Vars;

		public static void AddConfigurationLocation(string strLocation) {
			s_lstConfigurationFileLocations.Add(strLocation);
		}

		public static void AddConfigurationLocations(List<string> lstLocations) {
			foreach (string loc in lstLocations) {
				ConfigurationFactory.AddConfigurationLocation(loc);		
			}
		}

		public static ConfigurationFile AccessConfiguration(string strConfiguration) {
			return AccessConfigurationByFileName(strConfiguration);		
		}

		public static string LocateConfigurationFilePath(string strConfigurationFileName) {
			// The name is upper-cased before ".CFG.XML" is added, so "app" becomes "APP.CFG.XML".
			// The file only matches as-is on a file system that ignores case.
			string strConfigurationFile = strConfigurationFileName.ToUpper() ;
			if (!strConfigurationFile.EndsWith(".CFG.XML")) strConfigurationFile = strConfigurationFile + ".CFG.XML" ;

			string fullPath = "";
			foreach (string strLocation in ConfigurationFactory.s_lstConfigurationFileLocations) {
				if (strLocation.IsNullOrEmpty()) {
				}
				else {
					try {
						fullPath = System.IO.Path.Combine(strLocation, strConfigurationFile);
						if (File.Exists(fullPath)) return fullPath;
					}
					catch (Exception) {}
				}
			}
			// An empty string means the file was not found. This method never returns null.
			return "";
		}

		public static string ResolveConfigurationFilePath(string strConfigurationFileName){
												  
			// get the absolute Path of configuration file 
			string strConfigurationFile = strConfigurationFileName.ToUpper() ;
			if(!strConfigurationFile.EndsWith(".CFG.XML")){
				strConfigurationFile = strConfigurationFile + ".CFG.XML";
			}

			string strPath = strConfigurationFile;
			if(!Path.IsPathRooted(strPath)){
				strPath = LocateConfigurationFilePath(strConfigurationFile);
			}
			return strPath;
		}

		public static ConfigurationFile AccessConfigurationByFileName(string strConfigurationFileName) {
			try {

				// get the absolute Path of configuration file 
				string strConfigurationFile = strConfigurationFileName.ToUpper();
				if (!strConfigurationFile.EndsWith(".CFG.XML")) strConfigurationFile = strConfigurationFile + ".CFG.XML";
				string strPath = strConfigurationFile;

				if (!Path.IsPathRooted(strPath))
				{
					
					// The original name is passed here, and the lookup appends the suffix again
					// itself.
					strPath = LocateConfigurationFilePath(strConfigurationFileName) ;
					if (strPath.IsNullOrEmpty()) 
						throw new ConfigurationException("Configuration file " + strConfigurationFileName + " not found in the application and/or binary locations.");
				}

				// A rooted path is used directly, without any check that the file exists. A
				// missing file fails inside ConfigurationFile and is wrapped below.
				return new ConfigurationFile(strPath) ;
			}
			catch (Exception excp) {
				// A ConfigurationException is rethrown as it is, so its "not found" message is not
				// wrapped a second time.
				if (excp is ConfigurationException) throw excp ;
				throw new ConfigurationException("Configuration file " + strConfigurationFileName + " not found or corrupted.", excp);
			}
		}

		#endregion

		#region App Config Access 

		public static ConfigurationFile AccessConfigurationFileFromAppConfig(string sectionName) {
			try
			{
				object o = ConfigurationManager.GetSection(sectionName);
				// The app config section may hold the wrapper type or the file object itself. Both
				// are accepted.
				if (o is ConfigFileSection) o = ((ConfigFileSection)o).File;
				if (o == null) throw new ApplicationException("The configuration section is missing.");
				if (!(o is ConfigurationFile)) throw new InvalidCastException("The section is not of ConfigurationFile type.");
				return (ConfigurationFile)o;
			}
			catch (Exception e)
			{
				throw new ConfigurationException("Cannot read configuration file from application configuration section " + sectionName + ".", e);
			}
		}

		public static ConfigurationCategory AccessConfigurationCategoryFromAppConfig(string sectionName)
		{
			try
			{
				object o = ConfigurationManager.GetSection(sectionName);
				if (o is ConfigCategorySection) o = ((ConfigCategorySection)o).Category;
				if (o == null) throw new ApplicationException("The configuration section is missing.");
				if (!(o is ConfigurationCategory)) throw new InvalidCastException("The section is not of ConfigurationCategory type.");
				return (ConfigurationCategory)o;
			}
			catch (Exception e)
			{
				throw new ConfigurationException("Cannot read configuration category from application configuration section " + sectionName + ".", e);
			}
		}

		#endregion 
		
		#region Configuration Access
		[ThreadStatic] private static HashSet<string> s_RedirectChain;

		public static ConfigurationCategory TrackCategory(string strConfigurationSection) {
			return ConfigurationFactory.TrackCategory(strConfigurationSection, null);
		}

		//The folliwing method will track the specified category and look for a file redirection if any.
		//The redirection is intended to reference sections in other configuration files.
		//The method detects if the redirection is the same file as looked up that can cause a recurssive 
		// situation, and then will not follow the redirection.
		//The strConfigurationSection attribute is the original section being tracked while each 
		// recursive call goes over a redirected path.
		//The inFile parameter is an attribute that indicates the redirected path, but it will be resolved
		// when passed in here. This means that we will get a full path in here.
		public static ConfigurationCategory TrackCategory(string strConfigurationSection, object inFile) {
			// Returns null when the category is found neither in a file nor in the app config. An
			// unresolvable string inFile throws instead.
			ConfigurationCategory cat = null ; ConfigurationFile file = null;

			// logically, if the input file is specified then try to track the specified category in it before the other files.
			if (inFile != null)
			{
				if (inFile is ConfigurationFile)
				{
					file = (ConfigurationFile)inFile;
				}
				else if (inFile is string)
				{
					file = TrackFile(inFile.ToString());
					if (file == null) throw new ConfigurationException(string.Format("Cannot resolve configuration file {0}", inFile)) ;
				}
				else Logic.Assert(false, "The inFile can be either ConfigurationFile name or ConfigurationFile reference");
			}

			// by default, track the file by the name of the category
			if (file == null) file = TrackFile(strConfigurationSection);

			// next, if we can track the configuration file, then try to track the category in it
			if (file != null) {
				cat = file.TrackCategory(strConfigurationSection);
			}
			else { // or else, let's check if it is defined in the main application configuration file
				try
				{
					cat = ConfigurationFactory.AccessConfigurationCategoryFromAppConfig(strConfigurationSection);
				}
				catch(Exception)
				{
					return null;
				}
			}
			
			// at this point, we have tracked the category and now, check if we have been redirected
			string redp = cat.RedirectToFile;
			// A category may point to another file. The same section is then tracked there, and
			// the result replaces this one only when that lookup finds it.
			if (redp.IsNotEmpty())
			{
				string fullpath = FileUtils.NormalizePath(redp, null, null);
				bool okToRedirect = true;
				if (inFile != null && inFile is string)
				{
					string infilestr = (string)inFile;
					// The redirect is skipped when it targets the file that is being read now.
					// This stops a file that points to itself. Longer loops between several
					// files are stopped by the redirect chain below.
					okToRedirect = fullpath != infilestr && redp != infilestr;
				}
				string chainKey = strConfigurationSection + "|" + fullpath;
				if (s_RedirectChain == null) s_RedirectChain = new HashSet<string>();
				if (okToRedirect && s_RedirectChain.Add(chainKey))
				{
					try
					{
						ConfigurationCategory invcat = ConfigurationFactory.TrackCategory(strConfigurationSection, fullpath);
						if (invcat != null) cat = invcat;
					}
					finally { s_RedirectChain.Remove(chainKey); }
				}
			}
			return cat;
		}

		/// <summary>
		/// Tries the file search path first and then the app config section of the same name. Every
		/// failure turns into null.
		/// </summary>
		public static ConfigurationFile TrackFile(string strFile) {
			try {
				return ConfigurationFactory.AccessConfiguration(strFile);
			}
			catch (Exception)
			{
				// or else, we have to let's check if it is defined in the main application configuration file
				try
				{
					return ConfigurationFactory.AccessConfigurationFileFromAppConfig(strFile);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}
		#endregion

		#region Configuration Load
		public static ConfigurationFile LoadConfigurationFile(string strXMLConfiguration) {
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(strXMLConfiguration) ;
			return ConfigurationFactory.LoadConfigurationFile(xmlDocument);
		}

		public static ConfigurationFile LoadConfigurationFile(XmlDocument cfgFile) {
			return new ConfigurationFile(cfgFile);
		}

		public static ConfigurationCategory LoadConfigurationCategory(string strXMLConfiguration) {
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(strXMLConfiguration) ;
			return ConfigurationFactory.LoadConfigurationCategory(xmlDocument);
		}

		public static ConfigurationCategory LoadConfigurationCategory(XmlDocument cfgCategory) {
			return new ConfigurationCategory(cfgCategory.DocumentElement);
		}

		public static ConfigurationNode LoadConfigurationNode(string strXMLConfiguration) {
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(strXMLConfiguration) ;
			return ConfigurationFactory.LoadConfigurationNode(xmlDocument);
		}

		public static ConfigurationNode LoadConfigurationNode(XmlDocument cfgNode) {
			return new ConfigurationNode(cfgNode.DocumentElement);
		}

		public static EnvironmentVariables Environment { get { return ConfigurationFactory.s_Vars;}}

		public static void LoadEnvironmentVariables(ConfigurationNode cfgVariables) {
			if (cfgVariables == null) return ;
			ConfigurationFactory.s_Vars.Load(cfgVariables.PropertyBag.ToDictionary());
		}

		public static void LoadEnvironmentVariables(string category) {
			LoadEnvironmentVariables(ConfigurationFactory.TrackCategory(category)) ;
		}

		public static AppSettings AppSettings { get { return new AppSettings() ; } }

		/// <summary>
		/// "key" looks up an environment variable, then app settings, then the default. "cat.key"
		/// and "cat.group.key" go to the category overload. Parts after the third are ignored.
		/// </summary>
		public static ValueAssistant Value(string cfgReference, object defValue = null, bool appCfgHasPriority = true, bool includeEnvironmentVariables = true) {
			string[] splittedPath = cfgReference.Split(".");
			if (splittedPath.Length == 1) {
				ValueAssistant vvar = new NullValue() ;
				if (includeEnvironmentVariables) { vvar = ConfigurationFactory.Environment[cfgReference]; }
				ValueAssistant vapp = ConfigurationFactory.AppSettings[cfgReference];
				ValueAssistant vassist = defValue.AssistedObjectValue();
				return ValueAssistant.Coalesce(new ValueAssistant[] { vvar, vapp, vassist });
			}
			else {
				string category = splittedPath[0];
				// With two parts there is no group, so "Db.Timeout" gives category "Db" and key
				// "Timeout".
				string group = splittedPath.Length == 2 ? "" : splittedPath[1] ;
				string key = splittedPath.Length == 2 ? splittedPath[1] : splittedPath[2];
				return ConfigurationFactory.Value(category, group, key, defValue, appCfgHasPriority, includeEnvironmentVariables) ;
			}
		}

		// Precedence: Environment Variables = YES, AppSettings
		public static ValueAssistant Value(string category, string group, string key, object defValue = null, bool appCfgHasPriority = true, bool includeEnvironmentVariables = true) {
			ValueAssistant vvar = new NullValue();
			ValueAssistant vcat = new NullValue();
			if (includeEnvironmentVariables)
			{
				// Environment variables are uppercase "_" concatenated
				string strVarKey = category.ToUpper();
				if (group.IsNotEmpty()) strVarKey = strVarKey + "_" + group.ToUpper();
				strVarKey = strVarKey + "_" + key.ToUpper();
				vvar = ConfigurationFactory.Environment[strVarKey];
			}
			ArrayList aPath = new ArrayList();
			aPath.Add(category);
			if (group.IsNotEmpty()) aPath.Add(group);
			aPath.Add(key);
			// The app settings key keeps the original case, e.g. "Db.Main.Timeout".
			string  appCfgKey = StringExtenders.Join(aPath, ".", '\0');
		ValueAssistant vapp = ConfigurationFactory.AppSettings[appCfgKey];
		// or else Configuration File:

		vcat = new NullValue();
		// TrackCategory can throw when a redirect cannot be resolved, so this call can fail and
		// not merely return no value.
		ConfigurationCategory cat = ConfigurationFactory.TrackCategory(category);
		if (cat != null)
		{
			ConfigurationNode node = group.IsNotEmpty() ? cat.GetGroup(group) : cat as ConfigurationNode ;
			if(node != null)
			{
				vcat = node.GetSettingSafe(key);
			}
		}

		ValueAssistant vass = defValue.AssistedObjectValue();

		// Environment variables always come first. The flag only decides whether app settings win
		// over the category file. The default always comes last.
		return appCfgHasPriority ? ValueAssistant.Coalesce(new ValueAssistant[] { vvar, vapp, vcat, vass }) : ValueAssistant.Coalesce(new ValueAssistant[] { vvar, vcat, vapp, vass });
		}

		#endregion
	}

	#endregion

}
