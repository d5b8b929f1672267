/*
 * Parses an INI file line by line into a preamble and sections. Each section keeps its lines in
 * file order, plus a dictionary from key to the same value-line objects, so edits change lines in
 * place. Save streams everything back through each line's StreamOut, and ToCategory and ConvertTo
 * rebuild the sections as configuration XML. The static profile helpers open, edit and rewrite the
 * whole file on every call.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using EVRIVIK.Common;
using EVRIVIK.IO;


namespace EVRIVIK.Configuration
{
	#region IniFile

	/// <summary>
	/// Holds an INI file in memory as ordered sections of lines. Lines before the first section
	/// header are kept apart, and Save writes them back ahead of the sections.
	/// </summary>
	public class IniFile
	{
		#region Abstraction

		public class Section 
		{
			private string m_Section = string.Empty;
			private List<Line> m_Lines = new List<Line>();
			/// <summary>
			/// This dictionary holds the same objects as m_Lines, so both must change together, as
			/// SetValue and RemoveValue do.
			/// </summary>
			private Dictionary<string, KeyValuePair> m_ValueLines = new Dictionary<string, KeyValuePair>();

			internal Section(string section) {
				m_Section = section;
			}

			public string Name { get { return m_Section; } }

			public void AddBlankLine() {
				m_Lines.Add(new BlankLine());
			}

			public void AddCommentLine(string comment) {
				// The comment must be non-empty. Open passes lines untrimmed, so "  # note" is
				// saved as "#  # note", and stray text "abc" inside a section is saved as "#abc".
				if (comment[0] != '#') comment = "#" + comment ;
				m_Lines.Add(new CommentLine() { Comment = comment });
			}

			public void SetValue(string key, ValueAssistant value) {
				KeyValuePair line = null;
				// A repeated key updates the existing line: reading "a=1" then "a=2" keeps one
				// line at the first position with the later value. Keys are matched
				// case-sensitively.
				if (m_ValueLines.TryGetValue(key, out line)) {
					line.Value = value.ToString();
				}
				else {
					line = new KeyValuePair() { Key = key, Value = value.ToString() };
					m_Lines.Add(line);
					m_ValueLines.Add(key, line);
				}
			}

			public void RemoveValue(string key) {
				KeyValuePair line = null;
				if (m_ValueLines.TryGetValue(key, out line)) {
					m_Lines.Remove(line);
					m_ValueLines.Remove(key);
				}
			}

			public List<string> Keys {
				get {
					List<string> keys = new List<string>();
					foreach (string key in m_ValueLines.Keys) keys.Add(key);
					return keys;
				}
			}

			public StringValue this[string key] {
				get {
					KeyValuePair line = null;
					if (m_ValueLines.TryGetValue(key, out line))
					{
						// Stored text goes through the environment parser on every read, and an
						// unknown key returns an empty value, not null.
						return (StringValue)ConfigurationFactory.Environment.ParseConfigurationEntry(line.Value);
					}
					else return (StringValue)string.Empty;
				}
			}

			public Hashtable KeyEntries {
				get {
					Hashtable items = new Hashtable();
					foreach (string key in Keys)
					{
						items.Add(key, this[key]);
					}
					return items;
				}
				// The setter only adds or overwrites entries, and keys missing from the table stay
				// in place.
				set {
					foreach (string key in value.Keys)
					{
						object anyValue = value[key];
						if (anyValue is ValueAssistant)
						{
							SetValue(key, (ValueAssistant)anyValue);
						}
						else
						{
							SetValue(key, anyValue.AssistedObjectValue());
						}
					}
				}
			}

			public System.Collections.Specialized.NameValueCollection PropertyBag {
				get {
					System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
					Hashtable entries = this.KeyEntries;
					foreach (string anyKey in entries.Keys)
					{
						object anyValueObject = entries[anyKey];
						if (anyValueObject is StringValue || anyValueObject is string)
						{
							nvc.Add(anyKey, (string)new StringValue(anyValueObject));
						}
					}
					return nvc;
				}
			}

			internal void StreamOut(StringBuilder sb) {
				sb.Append("[").Append(m_Section).AppendLine("]");
				foreach (Line line in m_Lines) line.StreamOut(sb);
				
			}

			public ConfigurationNode ToNode() {
				// Spaces become underscores and dots are dropped, so "My.App Settings" yields
				// <MyApp_Settings/>. Other characters not allowed in an XML name make the load
				// fail.
				string strXML = "<" + m_Section.Replace(" ", "_").Replace(".", "") + "/>";
				ConfigurationNode obj = ConfigurationFactory.LoadConfigurationNode(strXML);
				foreach (KeyValuePair pair in m_ValueLines.Values)
				{
					// The raw stored text is copied, not the environment-parsed value.
					obj.AddSetting(pair.Key, pair.Value);
				}
				return obj;
			}
			
		
		}

		public abstract class Line {
			internal abstract void StreamOut(StringBuilder sb);
		}

		public class BlankLine : Line {
			internal override void StreamOut(StringBuilder sb) {
				sb.AppendLine();
			}
		}

		public class CommentLine : Line { 
			public string Comment = string.Empty;

			internal override void StreamOut(StringBuilder sb) {
				 sb.AppendLine(Comment);
			}
		}

		public class KeyValuePair : Line { 
			public string Key = string.Empty ;
			public string Value = string.Empty ;

			internal override void StreamOut(StringBuilder sb) {
				sb.Append(Key).Append("=").AppendLine(Value) ;
			}
		}

		#endregion

		#region Initialization

		public IniFile() {
		}

		private List<Line> m_Comments = new List<Line>() ;
		private List<Section> m_Sections = new List<Section>() ;
		/// <summary>
		/// Section names are matched case-sensitively, so [Main] and [main] are separate sections.
		/// </summary>
		private Dictionary<string, Section> m_SectionsLookup = new Dictionary<string, Section>();

		#endregion

		#region Interface

		public List<string> Sections {
			get {
				List<string> list = new List<string>();
				foreach (string key in m_SectionsLookup.Keys) list.Add(key);
				return list;
			}
		}

		public Section this[string section] {
			get {
				Section sect = null;
				if (m_SectionsLookup.TryGetValue(section, out sect)) return sect;
				else return null ;
			}
		}

		/// <summary>
		/// A known name returns the existing section, so a header repeated in the file adds its
		/// lines to the first section.
		/// </summary>
		public Section AddSection(string section) {
			Section sect = null;
			if (!m_SectionsLookup.TryGetValue(section, out sect))
			{
				sect = new Section(section);
				m_SectionsLookup.Add(section, sect);
				m_Sections.Add(sect);
			}
			return sect;
		}

		public void RemoveSection(string section) {
			Section sect = null;
			if (m_SectionsLookup.TryGetValue(section, out sect))
			{
				m_SectionsLookup.Remove(section);
				m_Sections.Remove(sect);
			}
		}

		#endregion

		#region IO

		public  ConfigurationCategory ToCategory(string strCategory) {
			string path = "<" + strCategory + "/>";
			ConfigurationCategory cat = ConfigurationFactory.LoadConfigurationCategory(path);
			foreach (Section sect in m_Sections) {
				cat.AddNode(sect.ToNode());
			}
			return cat;
		}

		public void Open(string strFileName) {
			// A missing file leaves the object unchanged. Nothing is cleared before reading, so
			// opening two files merges them.
			if (File.Exists(strFileName))
			{
				Section current = null ;
				using (StreamReader reader = new StreamReader(strFileName))
				{
					string line ;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Trim().Length == 0) {
							if (current != null) current.AddBlankLine() ;
							else m_Comments.Add(new BlankLine()) ;
						} else if (line.Trim()[0] == '#') {
							if (current == null) m_Comments.Add(new CommentLine() { Comment = line }) ;
							else current.AddCommentLine(line) ;
						} else if (line[0] == '['){
							line = line.SafeSubstring(1) ;
							int zp = line.LastIndexOf(']');
							line = line.SafeSubstring(0, zp);
							current = AddSection(line) ;
						} else {
							// A key=value line before any section, or a line without '=', is kept
							// as a comment.
							if (current != null && line.Contains("="))
							{
								// The line splits at the first '=': "url=a=b" gives key "url" and
								// value "a=b", and only the key is trimmed.
								int i = line.IndexOf('=');
								string key = line.SafeSubstring(0, i);
								string value = line.SafeSubstring(i + 1);
								current.SetValue(key.Trim(), value.AssistedStringValue()) ;
							}
							else {
								if (current == null) m_Comments.Add(new CommentLine() { Comment = line }) ;
								else current.AddCommentLine(line) ;
							}
						}
					}
				}
			}
		}

		public void Save(string strFileName) {
			// With no sections nothing is written, even when preamble lines exist; otherwise
			// FileMode.Create replaces any existing file.
			if (m_Sections.Count == 0) return ;
			StringBuilder sb = new StringBuilder();
			foreach (Line line in m_Comments) line.StreamOut(sb) ;
			foreach (Section section in m_Sections) section.StreamOut(sb) ;

			using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				using (StreamWriter sw = new StreamWriter(fs))
				{
					sw.Write(sb.ToString());
					sw.Flush();
					fs.Flush();
				}
			}
		}

		public void ConvertTo(string strCFGXMLFile)
		{
			// For "app.cfg.xml" the extension is removed to give "app.cfg", which is then cut at
			// the last ".CFG", giving category "app".
			string strFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(strCFGXMLFile));
			if (strFileName.ToUpper().Contains(".CFG"))
			{
				int p = strFileName.ToUpper().LastIndexOf(".CFG");
				strFileName = strFileName.SafeSubstring(0, p);
			}

			XmlDocument xmlDoc= new XmlDocument();
			xmlDoc.LoadXml("<configuration/>");

			ConfigurationCategory cat = ToCategory(strFileName);
			// The category element becomes the only child of the configuration root.
			xmlDoc.DocumentElement.InnerXml = cat.Element.OuterXml;

			xmlDoc.Save(strCFGXMLFile);
			
		}
		#endregion

		#region API

		/// <summary>
		/// A missing file ends up as a new file holding only this section and key.
		/// </summary>
		public static void WritePrivateProfileString(string strApplication, string strKey, string strValue, string strFile) {
			IniFile ini = new IniFile();
			ini.Open(strFile);
			IniFile.Section sect = ini.AddSection(strApplication);
			sect.SetValue(strKey, strValue.AssistedStringValue());
			ini.Save(strFile);
		}

		public static string GetPrivateProfileString(string strApplication, string strKey, string strDefaultValue, string strFile) {
			IniFile ini = new IniFile();
			ini.Open(strFile);
			Section sect = ini[strApplication];
			if (sect == null) return strDefaultValue;
			else {
				string value = (string)sect[strKey];
				// An empty or missing value falls back to the default, so an entry set to empty
				// cannot be read back as empty.
				if (value.IsNullOrEmpty()) return strDefaultValue ;
				else return value;
			}
		}

		#endregion
	}

	#endregion

}
