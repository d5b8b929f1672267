/*
 * Finds, lists, loads and saves profile and mappings XML files in the "Profiles" support folder,
 * named "<name>.profile.xml" or "<name>.mapping.xml". Each load first reads the file with
 * ProfilePersistance.LoadXMLFile. On a null document it returns the LoadResult passed to that
 * call; otherwise it returns the result from ProfileDocument or MappingsDocument. Full saves
 * rewrite the whole file from the in-memory document. SaveSession stamps an execution time and
 * patches only the LastExecutionTime elements of existing files, falling back to a full save when
 * a file or element is missing. The single instance is created lazily and reached through
 * Instance.
 */
using System;

namespace DaltaLio.Engine.Documents
{
    public class ProfileFactory
    {
        /// <summary>
        /// Private, so Instance is the only way to obtain a factory.
        /// </summary>
        private ProfileFactory()
        {
        }

        private static ProfileFactory s_Factory;
        public static ProfileFactory Instance
        {
            get
            {
                if (s_Factory == null)
                    s_Factory = new ProfileFactory();
                return s_Factory;
            }
        }

        /// <summary>
        /// Builds the full path from the bare name and extension and checks the file exists in the
        /// profiles folder.
        /// </summary>
        public bool CheckProfileExists(String profileName)
        {
            return System.IO.File.Exists(GetFullProfileFileName(profileName));
        }

        public bool CheckMappingsExists(String mappingsName)
        {
            return System.IO.File.Exists(GetFullMappingsFileName(mappingsName));               
        }

        /// <summary>
        /// Profile and mappings lists scan the same directory and differ only by file extension.
        /// </summary>
        public ProfileDataSet GetMappingsList()
        {
            return GetList(GetMappingsFileExt());
        }
        public ProfileDataSet GetProfileList()
        {
            return GetList(GetProfileFileExt());
        }

        public LoadResult LoadProfile(String profileName)
        {
            LoadResult result = new LoadResult();
            // The result is passed in so a failed read leaves its details there for the early
            // return.
            System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(GetFullProfileFileName(profileName), result);
            if (doc == null)
            {
                return result;
            }

            // The result object this is stored on is replaced by the one LoadFromXML returns
            // below, so the caller sees the raw document only if LoadFromXML sets it again.
            result.ProfileDocument = doc;
            ProfileDocument profile = new ProfileDocument(profileName);
			result = profile.LoadFromXML(doc);
            // The header name comes from the file name, the same key SaveProfile uses to rebuild
            // the path.
            profile.Header.m_Name = profileName;
            return result;
        }
        /// <summary>
        /// Returns only the raw XML; error details from the read are dropped and a failed read
        /// gives null.
        /// </summary>
        public System.Xml.XmlDocument LoadProfileDocument(String profileName)
        {
            LoadResult result = new LoadResult();
            return ProfilePersistance.LoadXMLFile(GetFullProfileFileName(profileName), result);
        }
        /// <summary>
        /// Gives null when the profile file cannot be read, otherwise the mappings section
        /// extracted from it.
        /// </summary>
        public System.Xml.XmlDocument LoadMappingsFromProfileDocument(String profileName)
        {
            System.Xml.XmlDocument doc = LoadProfileDocument(profileName);
            if (doc == null)
                return null;

            return ProfilePersistance.Mappings_ExtractFromProfileXML(doc);
        }
           
        /// <summary>
        /// Note the parameter order, target before source, which is passed unchanged to Reload.
        /// </summary>
        public LoadResult LoadMappings(String mappingsName, DaltaLio.DL.DataAccess.DAConnection target, DaltaLio.DL.DataAccess.DAConnection source)
        {
            LoadResult result = new LoadResult();
            System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(GetFullMappingsFileName(mappingsName), result);
            if (doc == null)
            {
                return result;
            }
            MappingsDocument mappings = new MappingsDocument();
            result = mappings.Reload(doc, target, source);
            mappings.Header.m_Name = mappingsName;
            return result;
        }
        /// <summary>
        /// Requires profile.Mappings to be set, since the overload below reads its Definition.
        /// </summary>
        public LoadResult ReloadMappings(ProfileDocument profile, String mappingsName)
        {
            return ReloadMappings(profile.Mappings, mappingsName);
        }
        /// <summary>
        /// Reloads into the existing document, reusing its current target and source connections
        /// rather than taking new ones.
        /// </summary>
        public LoadResult ReloadMappings(MappingsDocument mappings, String mappingsName)
        {
            LoadResult result = new LoadResult();
            System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(GetFullMappingsFileName(mappingsName), result);
            if (doc == null)
                return result;

            result = mappings.Reload(doc, mappings.Definition.Target, mappings.Definition.Source);
            mappings.Header.m_Name = mappingsName;
            return result;
        }

        /// <summary>
        /// A nameless profile is silently not saved. The save time is copied to the mappings header
        /// so both headers in the file carry the same stamp.
        /// </summary>
        public void SaveProfile(ProfileDocument profile)
        {
            if (profile.Header.Name.Length == 0)
                return;
            profile.Header.LastSaveTime = DateTime.Now;
            if (profile.Mappings != null)
                profile.Mappings.Header.LastSaveTime = profile.Header.LastSaveTime;
            System.Xml.XmlDocument doc = profile.XML;
            String fileName = GetFullProfileFileName(profile.Header.Name);
            doc.Save(fileName);

        }

        /// <summary>
        /// Save the execution time without rewriting the mappings of a file
        /// </summary>
        public void SaveProfileExecutionTime(ProfileDocument profile)
        {
            if (profile.Header.Name.Length == 0)
                return;

            String fileName = GetFullProfileFileName(profile.Header.Name);
            // No file on disk yet means nothing to patch, so a full save creates it.
            if (!System.IO.File.Exists(fileName))
            {
                SaveProfile(profile);
                return;           
            }

            LoadResult result = new LoadResult();
            System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(fileName, result);
            if (doc == null)
            {
                // The file exists but cannot be read; rather than overwrite it, this throws with
                // the collected errors.
                throw new EngineException("Cannot save Profile Execution Time.\n" + result.ErrorReportToString, null);
            }

            // Without the element there is nothing to patch, so the whole file is rewritten from
            // the in-memory profile, mappings included.
            if (!SetExecutionTimeInXML(doc, "Profile/DocHeader/Properties/LastExecutionTime", profile.Header.LastExecutionTime))
            {
                SaveProfile(profile);
                return;
            }
            if (profile.Mappings != null)
            {
                // The nested mappings header gets the profile's time, which SaveSession has
                // already made equal to the mappings' own time.
                if (!SetExecutionTimeInXML(doc, "Profile/Mappings/DocHeader/Properties/LastExecutionTime", profile.Header.LastExecutionTime))
                {
                    SaveProfile(profile);
                    return;
                }
            }
            // Written only after every patch succeeded; on a fallback the partly patched document
            // is discarded.
            doc.Save(fileName);
        }

        public void SaveMappings(MappingsDocument mappings)
        {
            if (mappings.Header.Name.Length == 0)
                return;
            mappings.Header.LastSaveTime = DateTime.Now;
            System.Xml.XmlDocument doc = mappings.XML;
            String fileName = GetFullMappingsFileName(mappings.Header.Name);
            doc.Save(fileName);
        }

        /// <summary>
        /// Save the execution time without rewriting the mappings of a file
        /// </summary>
        public void SaveMappingsExecutionTime(MappingsDocument mappings)
        {
            // Same flow as SaveProfileExecutionTime, for a stand-alone mappings file with a single
            // element to patch.
            if (mappings.Header.Name.Length == 0)
                return;

            String fileName = GetFullMappingsFileName(mappings.Header.Name);
            if (!System.IO.File.Exists(fileName))
            {
                SaveMappings(mappings);
                return;
            }

            LoadResult result = new LoadResult();
            System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(fileName, result);
            if (doc == null)
            {
                // An existing but unreadable file raises an exception instead of being
                // overwritten.
                throw new EngineException("Cannot save Mappings Execution Time.\n" + result.ErrorReportToString, null);
            }

            if (!SetExecutionTimeInXML(doc, "Mappings/DocHeader/Properties/LastExecutionTime", mappings.Header.LastExecutionTime))
            {
                SaveMappings(mappings);
                return;
            }
            doc.Save(fileName);
        }

        public void SaveSession(ProfileDocument profile)
        {
            // Both timestamps are set before either save, so the profile file, its embedded
            // mappings header and the separate mappings file all get the same time.
            profile.Header.LastExecutionTime = DateTime.Now;
            if (profile.Mappings != null)
                profile.Mappings.Header.LastExecutionTime = profile.Header.LastExecutionTime;
            SaveProfileExecutionTime(profile);
            if (profile.Mappings != null)
                SaveMappingsExecutionTime(profile.Mappings);
        }

        /// <summary>
        /// The XPath is evaluated from the document root. Returns false when no node matches. The
        /// time is written with DateTime.ToString, so its text follows the current culture's
        /// format.
        /// </summary>
        private bool SetExecutionTimeInXML(System.Xml.XmlDocument doc, String strXPath, DateTime executionDate)
        {
            System.Xml.XmlElement LastExecutionTimeElement = (System.Xml.XmlElement)doc.SelectSingleNode(strXPath);
            if (LastExecutionTimeElement == null)
                return false;
            LastExecutionTimeElement.InnerText = executionDate.ToString();
            return true;
        }
        private ProfileDataSet GetList(String fileExt)
        {
            ProfileDataSet profileDataSet = new ProfileDataSet();

            // Matches every file ending in the extension, for example "*.profile.xml"; files that
            // fail to read add no row.
            String[] fileList = System.IO.Directory.GetFiles(GetProfileDirectory(), "*" + fileExt);
            foreach (String fileName in fileList)
            {
                ProcessFile(fileName, profileDataSet);                
            }
            return profileDataSet;
        }

        internal String GetProfileDirectory()
        {
            return DaltaLio.Support.Folders.GetSupportFolder("Profiles");
        }
        internal String GetFullProfileFileName(String profileName)
        {
            return System.IO.Path.Combine(GetProfileDirectory(), profileName + GetProfileFileExt());
        }
        internal String GetFullMappingsFileName(String mappingsName)
        {
            return System.IO.Path.Combine(GetProfileDirectory(), mappingsName + GetMappingsFileExt());
        }
        private String GetProfileFileExt()
        {
            return ".profile.xml";
        }
        private String GetMappingsFileExt()
        {
            return ".mapping.xml";
        }

        private void ProcessFile(String fileName, ProfileDataSet profileDataSet)
        {
            // Both headers start empty, so a file without a nested mappings section still yields a
            // complete row.
            DocumentHeader headerProfile = new DocumentHeader(null);
            DocumentHeader headerMappings = new DocumentHeader(null);
            try
            {
                System.Xml.XmlDocument doc = ProfilePersistance.LoadXMLFile(fileName, null);
                if (doc == null)
                    return;
                ProfilePersistance.DocHeader_FromXML(headerProfile, doc.DocumentElement);
                // The listed name comes from the file name, not from the header read out of the
                // XML.
                headerProfile.m_Name = GetName(fileName);
                // Selecting "Profile" from the document matches only a root element of that name,
                // so mappings files leave headerMappings unfilled.
                System.Xml.XmlElement profile = (System.Xml.XmlElement)doc.SelectSingleNode("Profile");
                if (profile != null)
                {
                    System.Xml.XmlElement mappings = (System.Xml.XmlElement)profile.SelectSingleNode("Mappings");
                    if (mappings != null)
                    {
                        ProfilePersistance.DocHeader_FromXML(headerMappings, mappings);
                    }     
                }
            }
            catch (Exception e)
            {
                DaltaLio.Support.Instrumentation.Exception(e, "");
                return;
            }

            ProfileDataSet.ProfileListDataTable dataTable = profileDataSet.ProfileList;
            ProfileDataSet.ProfileListRow row = dataTable.NewProfileListRow();

            row.Name = headerProfile.Name;
            row.Description = headerProfile.Description;
            row.CreationTime = headerProfile.CreationTime;
            row.LastSaveTime = headerProfile.LastSaveTime;
            // The execution time is copied only when one was read, so profiles that were never run
            // leave the column unset.
            if(headerProfile.LastExecutionTime > DateTime.MinValue)
                row.LastExecutionTime = headerProfile.LastExecutionTime;
            // headerMappings was created above, so this runs for every row; files without a nested
            // mappings section get the Name of a header that was never read from XML.
            if (headerMappings != null)
            {
                row.MappingName = headerMappings.Name;
            }
            dataTable.AddProfileListRow(row);
        }
        /// <summary>
        /// Example: "Sales.profile.xml" loses ".xml" to GetFileNameWithoutExtension, then
        /// ".profile" to Replace, giving "Sales". Replace removes these strings wherever they occur
        /// in the name.
        /// </summary>
        private String GetName(String fileName)
        {
            return System.IO.Path.GetFileNameWithoutExtension(fileName).Replace(".profile", "").Replace(".mapping", "");
        }
    }
}
