/*
 * Loads a configuration section of type T from the entry executable's .config file, creating it
 * with defaults and saving the file when the section is absent. Instance and Open share one cached
 * object, and Save writes an instance back into a freshly opened copy of the file's section.
 */
using System;
using System.Configuration;
using System.Reflection;
using EVRIVIK.Reflection;

namespace EVRIVIK.Common
{
#nullable disable
    public class BasicConfigurationSection<T> : ConfigurationSection where T : ConfigurationSection, new()
    {
        private static readonly string elementName;
        static BasicConfigurationSection()
        {
            elementName = typeof(T).Name.ClearSuffix("Element", "Section", "Configuration");
        }

        /// <summary>
        /// Static fields of a generic class exist once per T, so each section type has its own
        /// cache; once it is filled, Instance and every Open call return it and ignore any path
        /// argument.
        /// </summary>
        private static T instance;

        public static T Instance
        {
            get
            {
                Open();
                return instance;
            }
        }

        public static T Open()
        {
            return Open(Assembly.GetEntryAssembly().Location);
        }

        public static T Open(string path)
        {
            if (instance == null)
            {
                // OpenExeConfiguration takes the executable path and appends .config itself, so a
                // trailing .config (7 characters) is cut first: App.exe.config becomes App.exe.
                if (path.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase))
                    path = path.Remove(path.Length - 7);
                System.Configuration.Configuration cfg = ConfigurationManager.OpenExeConfiguration(path);
                // A missing section is added as a new T and written with
                // ConfigurationSaveMode.Full, so the file holds the section from the first run
                // onward.
                if (cfg.Sections.Get(elementName) == null)
                {
                    instance = new T();
                    cfg.Sections.Add(elementName, instance);
                    cfg.Save(ConfigurationSaveMode.Full);
                }
                else
                    instance = (T)cfg.Sections[elementName];
            }
            return instance;
        }

        public void Save()
        {
            Save(Assembly.GetEntryAssembly().Location);
        }
        public void Save(string path)
        {
            if (path.EndsWith(".config", StringComparison.InvariantCultureIgnoreCase))
                path = path.Remove(path.Length - 7);
            System.Configuration.Configuration cfg = ConfigurationManager.OpenExeConfiguration(path);
            Serialize.StructToStruct((T)cfg.Sections[elementName], this);
            cfg.Save(ConfigurationSaveMode.Full);
        }
    }
#nullable restore
}
