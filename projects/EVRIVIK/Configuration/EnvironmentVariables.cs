/*
 * Keeps an uppercase-keyed copy of the process environment and expands placeholders inside
 * variable values and configuration text. ParseConfigurationEntry first replaces $$...$$ keywords
 * in a fixed order (VERSION, the TODAY/NOW/UTCTODAY/UTCNOW date keywords, CD, APPDOMAIN, CFG),
 * then replaces $NAME$ with the stored variable. ResolveVariables reruns that expansion on each
 * stored value until it stops changing, so variables may refer to other variables. Load and
 * Validate add entries and resolve again, and the indexer reads the stored results.
 */
namespace EVRIVIK.Configuration
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;

	using EVRIVIK.Common;
	using AppDomain = System.AppDomain;
	using Assembly = System.Reflection.Assembly;
	using PropertyInfo = System.Reflection.PropertyInfo;

	public class EnvironmentVariables
	{
		/// <summary>
		/// Keys copied from the process and added by Validate are uppercased; values hold the
		/// expanded text after each ResolveVariables pass.
		/// </summary>
		private Dictionary<String, String> m_EnvironmentVariables = new Dictionary<String, String>();

		// ==============  Constructors ==============
		internal EnvironmentVariables()
		{
			// The process environment is copied once here; later changes to it are seen only when
			// made through Load.
			PrepareEnvironmentVariables();
		}
		// ============ Methods ==============
		public void Validate(string[] variables, bool bAllowMissing)
		{
			foreach ( string variable in variables )
			{
				// Names are compared in upper case, e.g. 'domain_config' checks DOMAIN_CONFIG. A
				// missing name either throws or, with bAllowMissing, is added with an empty value,
				// so later $NAME$ references expand to empty text.
				if ( !m_EnvironmentVariables.ContainsKey(variable.ToUpper()) )
				{
					if ( !bAllowMissing )
						throw new ConfigurationException("Required environment variable " + variable.ToUpper() + " is missing.");
					m_EnvironmentVariables.Add(variable.ToUpper(), "");
				}
				ResolveVariables();
			}
		}
        public void Load(Dictionary<string, string> variables)
        {
            foreach ( var item in variables )
            {
                // Each pair is written both to the process environment and to the local table, and
                // everything is then resolved again.
                Environment.SetEnvironmentVariable(item.Key, item.Value);
                m_EnvironmentVariables[item.Key] = item.Value;
            }
            ResolveVariables();
        }
		//================= Properties ==============
		public ValueAssistant this[string varName]
		{
			get 
			{
                string value = "";
				// A missing name leaves value null, which the ?? turns into an empty string.
				m_EnvironmentVariables.TryGetValue(varName, out value);
                return (ValueAssistant) (value??"");
			}
		}
		// ============= Private Functions ==============
		private void PrepareEnvironmentVariables()
		{
			IDictionary variables = Environment.GetEnvironmentVariables();
			foreach ( string key in variables.Keys )
			{
				m_EnvironmentVariables.Add(key.ToUpper(), variables [key].ToString());
			}
			ResolveVariables();
		}
		private void ResolveVariables()
		{
			// The keys are copied into an array so that the loop below iterates a fixed list while
			// it assigns new values into the dictionary.
			String []keys = new String[m_EnvironmentVariables.Keys.Count];
			int index = 0;
			foreach ( string key in m_EnvironmentVariables.Keys )
			{
				keys[index] = key;
				index++;
			}
			// parse each variable until its value no longer changes
			foreach ( string key in keys )
			{
				int count = 0;
				string variable;
				string value;
				// Each pass expands one level of references. For example, with A='$B$\x', B='$C$',
				// C='d' and B not yet resolved, A becomes '$C$\x', then 'd\x', and the third pass
				// finds no change and stops. A value that grows on every pass, such as A='x$A$',
				// throws after 20 passes.
				do
				{
					variable = m_EnvironmentVariables[key];
					value = ParseConfigurationEntry(variable);
					m_EnvironmentVariables[key]=value;
					count++;
					if ( count > 20 )
					{
						throw new ConfigurationException("Environment variables circular reference");
					}
				} 
				while ( variable != value );
			}
		}
		// =============== Variable parser ====================
		// This parser understands syntax like:
		// $DOMAIN_CONFIG$\Singularity_Tasks\Singularity_Acquisition_TaskCaseImport.config
		// where DOMAIN_CONFIG is a valid environment variable
		// the variable names are case insensitive
        public string ParseConfigurationEntry(string entry)
        {
            // Null or empty input gives an empty string.
            if ( entry.IsNullOrEmpty() ) return "";
            // Keywords are replaced before variables; otherwise the inner '$TODAY$' of '$$TODAY$$'
            // would match the variable pattern.
            entry = ParseSupportedKeywords(entry);
            // A variable name is letters, digits, underscore or hyphen between single dollar
            // signs; MatchVariable uppercases it, so $Domain_Config$ reads DOMAIN_CONFIG.
            string expressionEnvironmentVariable = @"\$(?<VAR>[A-Za-z0-9_\-]+)\$";
            return ParseKeywords(entry, expressionEnvironmentVariable, new RegexAssistant.ResolveMatchHandler(MatchVariable));
        }
        private string ParseSupportedKeywords(string entry)
        {
            if ( entry.IsNullOrEmpty() ) return entry;
            // CFG references are replaced last among the keywords, so any keyword in the text they
            // return is not expanded in this call, though $NAME$ references in it still are.
            entry = ParseVersion(entry);
            entry = ParseDateKeywords(entry);
            entry = ParseIO(entry);
            entry = ParseAppDomain(entry);
            entry = ParseCfgReference(entry);
            return entry;
        }
		private string ParseDateKeywords(string entry)
		{
            // An optional format follows a colon, e.g. $$NOW:HH:mm$$ formats with 'HH:mm'; the
            // lazy group stops at the first closing '$$'.
            string keywordsExpression = @"\$\$(?<Function>TODAY|NOW|UTCTODAY|UTCNOW)(\:?(?<Format>.*?))?\$\$";
            return ParseKeywords(entry, keywordsExpression, new RegexAssistant.ResolveMatchHandler(MatchDate));
		}
		private string ParseVersion(string entry)
		{
			//$$VERSION:PublicAssemblyFileVersion$$
            string keywordsExpression = @"\$\$(?<Function>VERSION)(\:(?<Assembly>.*?))?(\-(?<Format>[A-Za-z_][A-Za-z_0-9]*))?\$\$";
            return ParseKeywords(entry, keywordsExpression, new RegexAssistant.ResolveMatchHandler(MatchVersion));
		}
		private string ParseIO(string entry)
		{
            string keywordsExpression = @"\$\$(?<Function>CD)\$\$";
            return ParseKeywords(entry, keywordsExpression, new RegexAssistant.ResolveMatchHandler(MatchIO));
		}
        private string ParseAppDomain(string entry)
        {
            //$$APPDOMAIN:ConfigurationFile$$
            string keywordsExpression = @"\$\$(?<Function>APPDOMAIN)\:(?<Property>.*?)\$\$";
            return ParseKeywords(entry, keywordsExpression, new RegexAssistant.ResolveMatchHandler(MatchAppDomain));
        }
        private string ParseCfgReference(string entry)
        {
            //$$CFG:cfg.feedback.size$$
            string keywordsExpression = @"\$\$(?<Function>CFG)\:(?<Entry>.*?)\$\$";
            return ParseKeywords(entry, keywordsExpression, new RegexAssistant.ResolveMatchHandler(MatchCfgRef));
        }
        private string ParseKeywords(string entry, string keywordsExpression, RegexAssistant.ResolveMatchHandler resolver)
        {
            using ( RegexAssistant regex = new RegexAssistant(keywordsExpression) )
            {
                return regex.Substitute(entry, resolver);
            }
        }
        private string MatchIO(Match m)
        {
            // Replaced by the process's current directory at the moment of parsing.
            return System.Environment.CurrentDirectory;
        }
        private string MatchAppDomain(Match m)
        {
            var current = AppDomain.CurrentDomain;
            var current_info = current.SetupInformation;
            string property = m.Groups["Property"].Value;
            try
            {
                // The named property is looked up by reflection on the AppDomainSetup object. Only
                // string and bool properties produce text; any other type, a null value, an
                // unknown name or an exception gives an empty string.
                var type = current_info.GetType();
                PropertyInfo property_info = type.GetProperty(property);
                if ( property_info != null && property_info.CanRead )
                {
                    object value = property_info.GetValue(current_info, null);
                    if ( value != null )
                    {
                        if ( property_info.PropertyType.Equals(typeof(string)) )
                        {
                            return value.ToString();
                        }
                        if ( property_info.PropertyType.Equals(typeof(bool)) )
                        {
                            return ((bool) value).DisplayedAsBooleanTrueFalse();
                        }
                    }
                }

            }
            catch
            {
                
            }
            return "";
        }
        private string MatchVariable(Match m)
        {
            GroupCollection groups = m.Groups;
            System.Text.RegularExpressions.Group variable = groups["VAR"];

            // found a variable - we should resolve and substitute it
            string varName = variable.Value.ToUpper();
            string varValue = "";
            m_EnvironmentVariables.TryGetValue(varName, out varValue);
            return varValue;
        }
        private string MatchVersion(Match m)
        {
            EVRIVIK.Reflection.Version version = null;
            // With an assembly name, the assembly is loaded by name, and a failure leaves version
            // null, which gives an empty string; without a name, the current process's version is
            // used.
            if ( m.Groups["Assembly"].Success )
            {
                try
                {

                    Assembly assembly = Assembly.Load(m.Groups["Assembly"].Value);
                    version = EVRIVIK.Reflection.Version.Load(assembly);
                }
                catch 
                {
                }
            }
            else
            {
                version = EVRIVIK.Reflection.Version.LoadProcess();
            }

            if ( version == null ) return "";

            string member = "PublicReleaseFileNameSafe";
            if ( m.Groups["Format"].Success )
            {
                member = m.Groups["Format"].Value;
            }

            // The member defaults to PublicReleaseFileNameSafe and is read as a property of the
            // version object's runtime type.
            PropertyInfo info = version.GetType().GetProperty(member);
            return info.GetValue(version, null).ToString();
        }
        private string MatchDate(Match m)
        {
            GroupCollection groups = m.Groups;
            System.Text.RegularExpressions.Group functionGroup = groups["Function"];
            System.Text.RegularExpressions.Group format = groups["Format"];

            string function = functionGroup.Value;
            System.DateTime now = System.DateTime.MinValue;
            string dateFormat = "";
            // Each keyword picks its time and a default format: the date-only keywords use
            // yyyyMMdd, and NOW and UTCNOW use yyyyMMdd-HHmmss.
            switch ( function )
            {
                case "TODAY":
                    now = System.DateTime.Today;
                    dateFormat = "yyyyMMdd";
                    break;
                case "UTCTODAY":
                    now = System.DateTime.UtcNow.Date;
                    dateFormat = "yyyyMMdd";
                    break;
                case "NOW":
                    now = System.DateTime.Now;
                    dateFormat = "yyyyMMdd-HHmmss";
                    break;
                case "UTCNOW":
                    now = System.DateTime.UtcNow;
                    dateFormat = "yyyyMMdd-HHmmss";
                    break;
            }
            // MinValue stays set only when the function name matched none of the cases, and that
            // gives an empty string.
            if ( now == System.DateTime.MinValue ) return "";

            string formatOfInterest = format.Value;
            if ( formatOfInterest.IsNullOrEmpty() )
            {
                formatOfInterest = dateFormat;
            }
            return now.ToString(formatOfInterest);
        }
        private string MatchCfgRef(Match m)
        {
            string name = m.Groups["Entry"].Value;
            try
            {
                // The name is looked up through ConfigurationFactory.Value, and any exception from
                // that lookup yields an empty string.
                return (string) ConfigurationFactory.Value(name, null, true, true);
            }
            catch
            {
            }
            return "";
        }
	}
}
