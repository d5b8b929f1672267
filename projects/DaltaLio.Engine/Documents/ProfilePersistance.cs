/*
 * Converts profile and mappings documents to and from XML. On load it also opens the source and
 * target data connections and checks each table, key and field mapping against their schemas.
 * Saving is static and builds Profile > DocHeader, Mappings > DocHeader, Definition >
 * source/target access info, TableMappings > TableMapping > FieldRules and KeyFields. Loading goes
 * through a private instance created for each call, whose fields hold the document being filled
 * and a LoadResult that the steps write to. Problems that still leave a usable document are added
 * to the result's error report, while exceptions are wrapped in EngineException and turned by the
 * static load entry points into a FatalError result.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Linq;
using DaltaLio.DL;
using DaltaLio.Engine.Rules;
using DL = DaltaLio.DL;
using SCC = EVRIVIK.Common;
using EVRIVIK.Common;
using SCTX = EVRIVIK.Instrumentation;
using DaltaLio.DL.DataAccess;
using DataAccess = DaltaLio.DL.DataAccess;
using EVRIVIK.Reflection;
using SCxS = EVRIVIK.Security.Crypt;
using DaltaLio.Support;

namespace DaltaLio.Engine.Documents
{
    /// <summary>
    /// Stored in LoadResult.ReturnType. Loading steps assign it outright rather than keeping the
    /// worst value, so the last assignment made during a load is what the caller sees.
    /// </summary>
    public enum LoadErrorTypes { Success, Warning, Error, FatalError };
    #region class ProfilePersistance

    internal class ProfilePersistance
    {
        /// <summary>
        /// Document filled by a profile load; null when the instance was created for a
        /// mappings-only load.
        /// </summary>
        private ProfileDocument m_Profile = null;
        /// <summary>
        /// Mappings document that the loading methods read and fill; a profile load sets it only
        /// once a Mappings element is found.
        /// </summary>
        private MappingsDocument m_Mappings = null;
        /// <summary>
        /// Outcome returned by the static load entry points; created in the constructor and filled
        /// by each loading step.
        /// </summary>
        private LoadResult m_Result = null;
        
        
        /// <summary>
        /// Each instance serves one load call: the static entry points create it, run the private
        /// loader and return m_Result.
        /// </summary>
        private ProfilePersistance(ProfileDocument profile)
        {
            m_Profile = profile;
            m_Mappings = null;
            m_Result = new LoadResult();
            m_Result.Profile = profile;
            m_Result.Mappings = null;
        }

        private ProfilePersistance(MappingsDocument mappings)
        {
            m_Profile = null;
            m_Mappings = mappings;
            m_Result = new LoadResult();
            m_Result.Profile = null;
            m_Result.Mappings = mappings;
        }

        /// <summary>
        /// Whitespace is preserved so text nodes come back as stored. On any failure the exception
        /// is logged, its message chain is added to result.ErrorReport and null is returned.
        /// ReturnType is left untouched, so callers must test for null.
        /// </summary>
        public static XmlDocument LoadXMLFile(string fileName, LoadResult result)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.Load(fileName);
                return doc;
            }
            catch (System.Exception e)
            {
                DaltaLio.Support.Instrumentation.Exception(e);
                ConvertExceptionToErrorReport(e, result.ErrorReport);
                return null;
            }
        }

        /// <summary>
        /// The header is written first, then the Mappings subtree under the same root when the
        /// profile has one. Any failure is wrapped in an EngineException, so nothing partial is
        /// returned.
        /// </summary>
        public static XmlDocument Profile_ToXML(ProfileDocument profile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Profile");
                doc.AppendChild(root);

                DocHeader_ToXML(profile.Header, root);
                if (profile.Mappings != null)
                {
                    Mappings_ToXML(profile.Mappings, root);
                }
                return doc;
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot serialize Profile to XML.", e);
            }
        }

        /// <summary>
        /// Init resets the profile before reading, so fields absent from the XML keep their Init
        /// values. Any exception from the load, including EngineExceptions raised by inner steps,
        /// ends as a FatalError result carrying every message in the exception chain; this method
        /// itself does not throw.
        /// </summary>
        public static LoadResult Profile_FromXML(ProfileDocument profile, XmlDocument doc)
        {
            ProfilePersistance persistance = new ProfilePersistance(profile);
            try
            {
                profile.Init();
                persistance.Profile_FromXML(doc);
            }
            catch (System.Exception e)
            {
                DaltaLio.Support.Instrumentation.Exception(e);
                persistance.m_Result.ReturnType = LoadErrorTypes.FatalError;
                ConvertExceptionToErrorReport(e, persistance.m_Result.ErrorReport);
            }
            return persistance.m_Result;
        }

        /// <summary>
        /// The Profile element must be the document root. Mappings are attached to the profile and
        /// to the result only after Mappings_FromXML returns without throwing.
        /// </summary>
        private void Profile_FromXML(XmlDocument doc)
        {
            XmlElement docProfile = (XmlElement)doc.SelectSingleNode("Profile");
            if (docProfile == null) throw new EngineException("Cannot find 'Profile' element in XML.");
            try
            {
                DocHeader_FromXML(m_Profile.Header, docProfile);
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load Header section of profile.", e);
            }
            // A non-Trial header whose license mode has a larger underlying value than the current
            // mode is refused with an Error unless running in evaluation mode. The profile keeps
            // its header, but no mappings are loaded.
            if (!License.Current.EvaluationMode
                && m_Profile.Header.m_LicenseMode != LicenseMode.Trial
                && (int)m_Profile.Header.m_LicenseMode > (int)License.Current.Mode)
            {
                m_Result.ReturnType = LoadErrorTypes.Error;
                m_Result.ErrorReport.Add
                    ("This profile was created using higher license than the license mode for the current execution");
                return;
            }

            // A profile without mappings still loads, as a Warning.
            if (docProfile.SelectSingleNode("Mappings") == null)
            {
                m_Result.ReturnType = LoadErrorTypes.Warning;
                m_Result.ErrorReport.Add("There is no Mappings defined for this Profile.");
                return;
            }
            MappingsDocument mappings = new MappingsDocument();
            // Set before parsing because the instance loaders below read and fill m_Mappings.
            m_Mappings = mappings;
            Mappings_FromXML(docProfile);

            m_Profile.Mappings = mappings;
            m_Result.Mappings = mappings;
        }

        /// <summary>
        /// Takes the first Mappings element anywhere in the document, at any depth, and copies it
        /// into a new standalone document; a profile saved without mappings gives null.
        /// </summary>
        public static XmlDocument Mappings_ExtractFromProfileXML(XmlDocument docProfile)
        {
            var element = docProfile.SelectSingleNode("//Mappings") as XmlElement;
            if (element == null) return null;
            var doc = new XmlDocument();
            // Re-parsing the outer XML gives a document independent of docProfile, with Mappings
            // as its root, ready for the mappings loader.
            doc.LoadXml(element.OuterXml);

            return doc;
        }

        /// <summary>
        /// Produces a standalone document whose root is the Mappings element; null mappings give
        /// null.
        /// </summary>
        public static XmlDocument Mappings_ToXML(MappingsDocument mappings)
        {
            return Mappings_ToXML(mappings, null);
        }

        /// <summary>
        /// With no parent, a new document is created and the Mappings element becomes its root.
        /// Otherwise the element is appended under parent and parent's owner document is returned.
        /// The header ends up as the first child of Mappings, with the Definition after it.
        /// </summary>
        internal static XmlDocument Mappings_ToXML(MappingsDocument mappings, XmlNode parent)
        {
            if (mappings == null) return null;

            try
            {
                XmlDocument doc = null;
                if (parent == null)
                {
                    doc = new XmlDocument();
                    parent = doc;
                }
                else
                {
                    doc = parent.OwnerDocument;
                }
                XmlElement root = doc.CreateElement("Mappings");
                parent.AppendChild(root);

                DocHeader_ToXML(mappings.Header, root);
                Definition_ToXML(mappings.Definition, root);
                return doc;
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot serialize Mappings to XML.", e);
            }
        }

        /// <summary>
        /// Expects doc to have Mappings as its root element, as produced by Mappings_ToXML or
        /// Mappings_ExtractFromProfileXML. Unlike the profile loader, it does not call Init on the
        /// document. Exceptions become a FatalError result with the full message chain.
        /// </summary>
        internal static LoadResult Mappings_FromXML(MappingsDocument mappings, XmlDocument doc)
        {
            var persistance = new ProfilePersistance(mappings);
            try
            {
                persistance.Mappings_FromXML(doc);
            }
            catch (System.Exception e)
            {
                DaltaLio.Support.Instrumentation.Exception(e);
                persistance.m_Result.ReturnType = LoadErrorTypes.FatalError;
                ConvertExceptionToErrorReport(e, persistance.m_Result.ErrorReport);
            }
            return persistance.m_Result;
        }

        /// <summary>
        /// parent is the XmlDocument for a mappings-only load, or the Profile element for a profile
        /// load. Steps run in the order header, license check, connections, table mappings.
        /// Connections must be open first, because tables, keys and fields are checked against the
        /// schemas they read.
        /// </summary>
        private void Mappings_FromXML(XmlNode parent)
        {
            XmlElement mappings = (XmlElement)parent.SelectSingleNode("Mappings");
            if (mappings == null) throw new EngineException("Cannot find 'Mappings' element in XML.");
            try
            {
                DocHeader_FromXML(m_Mappings.Header, mappings);
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load Header section of Mappings.", e);
            }

            // Same license rule as for profiles: a higher non-Trial mode stops the load with an
            // Error before any connection is opened.
            if (!License.Current.EvaluationMode
                && m_Mappings.Header.m_LicenseMode != LicenseMode.Trial
                && (int)m_Mappings.Header.m_LicenseMode > (int)License.Current.Mode)
            {
                m_Result.ReturnType = LoadErrorTypes.Error;
                m_Result.ErrorReport.Add
                    ("This mappings was created using higher license than the license mode for the current execution");
                return;
            }

            XmlElement definition = (XmlElement)mappings.SelectSingleNode("Definition");
            // Without a Definition element, no connections are opened and m_Mappings.Definition is
            // not created here.
            if (definition == null)
            {
                m_Result.ReturnType = LoadErrorTypes.Warning;
                m_Result.ErrorReport.Add("There is no Definition defined for this Mappings.");
                return;
            }
            try
            {
                LoadDAConnections(definition);
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load/create/verify Connections.", e);
            }
            // Success is set only here, after both connections are open. Table mapping problems
            // found later lower it to Warning.
            m_Result.ReturnType = LoadErrorTypes.Success;
            try
            {
                LoadTableMappings(definition);
            }
            catch (System.Exception e)
            {
                // Reached only for failures outside the per-mapping handling in LoadTableMappings,
                // since each mapping's own exceptions are caught there.
                m_Result.ReturnType = LoadErrorTypes.FatalError;
                throw new EngineException("Cannot load Table Mapping.", e);
            }
        }

        /// <summary>
        /// When the mappings already have a Definition, its existing Source and Target connections
        /// are reopened, their schemas are reread, and the XML connection data is not read.
        /// Otherwise both connections are built from the XML through the provider factory and
        /// opened, and a new Definition is created from them. In both paths Target is activated
        /// after Source and receives it for its schema read.
        /// </summary>
        private void LoadDAConnections(XmlElement eDefinition)
        {
            DataAccessInfo sourceInfo = new DataAccessInfo();
            DataAccessInfo targetInfo = new DataAccessInfo();
            DataAccess.DAConnection sourceConn = null;
            DataAccess.DAConnection targetConn = null;

            if (m_Mappings.Definition != null)
            {
                try
                {
                    ActivateDAConnection(m_Mappings.Definition.Source);
                }
                catch (System.Exception e)
                {
                    throw new EngineException("Cannot open Source Data Conneciton object.", e);
                }
                try
                {
                    ActivateDAConnection(m_Mappings.Definition.Target, m_Mappings.Definition.Source);
                }
                catch (System.Exception e)
                {
                    throw new EngineException("Cannot open Target Data Conneciton object.", e);
                }
            }
            else
            {
                DataAccessInfo_FromXML(sourceInfo, eDefinition, "SourceDataAccessInfo");
                DataAccessInfo_FromXML(targetInfo, eDefinition, "TargetDataAccessInfo");
                sourceConn = DL.DataProviderFactory.Instance.GetConnection(sourceInfo);
                targetConn = DL.DataProviderFactory.Instance.GetConnection(targetInfo);
                // Stored before the null checks, so the result holds whatever was created even
                // when the other connection fails.
                m_Result.SrcConnection = sourceConn;
                m_Result.TgtConnection = targetConn;
                // A null connection means the factory returned nothing for the stored provider;
                // the provider name goes into the inner exception's detail.
                if (sourceConn == null) throw new EngineException("Cannot create source connection.", new SCTX.InstrumentedException("Cannot load provider for source connection.", "Provider=" + sourceInfo.ProviderName));
                if (targetConn == null) throw new EngineException("Cannot create target connection.", new SCTX.InstrumentedException("Cannot load provider for target connection.", "Provider=" + targetInfo.ProviderName));
                try
                {
                    ActivateDAConnection(sourceConn);
                }
                catch (System.Exception e)
                {
                    throw new EngineException("Cannot open source connection.", e);
                }
                try
                {
                    ActivateDAConnection(targetConn, sourceConn);
                }
                catch (System.Exception e)
                {
                    throw new EngineException("Cannot open target connection.", e);
                }
            }
            if (m_Mappings.Definition == null)
            {
                // The Definition constructor takes the target connection first and the source
                // second.
                m_Mappings.Definition = new DaltaLio.Engine.Rules.Definition(targetConn, sourceConn);
            }
        }

        /// <summary>
        /// Opens the connection, then reads its schema, passing connSource through to ReadSchema.
        /// Each failure marks the result as Error and throws; the callers wrap the exception again,
        /// naming which side failed.
        /// </summary>
        private DataAccess.DAConnection ActivateDAConnection(DataAccess.DAConnection connection, DataAccess.DAConnection connSource = null)
        {
            bool opened = connection.Open();

            if (!opened)
            {
                m_Result.ReturnType = LoadErrorTypes.Error;
                throw new EngineException("Open operation has failed.");
            }
            if (connection.ReadSchema(connSource) == null)
            {
                m_Result.ReturnType = LoadErrorTypes.Error;
                throw new EngineException("ReadSchema operation has failed.");
            }
            return connection;
        }

        /// <summary>
        /// InsertAfter with a null reference node inserts at the start, so DocHeader always becomes
        /// the first child of parent, even when other children exist. The LicenseMode attribute is
        /// written only for non-Trial headers, as the enum name passed through Symmetric.Encrypt.
        /// Each property key is used as an element name, so a key that is not a valid XML name
        /// makes CreateElement throw.
        /// </summary>
        public static void DocHeader_ToXML(DocumentHeader header, XmlElement parent)
        {
            XmlElement eHeader = parent.OwnerDocument.CreateElement("DocHeader");
            parent.InsertAfter(eHeader, null);
            if (header.m_LicenseMode != LicenseMode.Trial)
            {
                string sLicenseMode = header.m_LicenseMode.ToString();
                sLicenseMode = SCxS.Symmetric.Encrypt(sLicenseMode);
                eHeader.SetAttribute("LicenseMode", sLicenseMode);
            }
            AddElement(eHeader, "Name", header.Name);
            AddElement(eHeader, "Description", header.Description); 
            XmlElement eProperties = parent.OwnerDocument.CreateElement("Properties");
            eHeader.AppendChild(eProperties);
            foreach (var prop in header.Properties)
            {
                XmlElement eProperty = parent.OwnerDocument.CreateElement(prop.Key);
                eProperty.InnerText = prop.Value;
                eProperties.AppendChild(eProperty);
            }
        }

        /// <summary>
        /// Init runs first, so a missing LicenseMode attribute leaves the mode set by Init, while a
        /// missing Name or Description is stored as an empty string. DocHeader and Properties are
        /// required. Only element children of Properties are read, with their text trimmed; a
        /// repeated name keeps its last value. SpecialPostLoadingCode runs once all fields are set.
        /// </summary>
        public static void DocHeader_FromXML(DocumentHeader header, XmlElement parent)
        {
            header.Init();
            XmlElement eHeader = (XmlElement)parent.SelectSingleNode("DocHeader");
            if (eHeader == null) throw new EngineException("Cannot find 'DocHeader' element.");
            if (eHeader.HasAttribute("LicenseMode"))
            {
                string strLicenseMode = eHeader.GetAttribute("LicenseMode");
                strLicenseMode = SCxS.Symmetric.Decrypt(strLicenseMode);
                header.m_LicenseMode = strLicenseMode.ToEnum<LicenseMode>();
            }
            header.m_Name = GetElementValue(eHeader, "Name", false);
            header.Description = GetElementValue(eHeader, "Description", false);
            
            XmlElement eProperties = (XmlElement)eHeader.SelectSingleNode("Properties");
            if (eProperties == null) throw new EngineException("Cannot find 'Properties' element.");
            foreach (XmlNode node in eProperties.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    header.Properties[node.Name] = node.InnerText.Trim();
                }
            }
            header.SpecialPostLoadingCode();
        }

        /// <summary>
        /// A null definition writes nothing, so loading these mappings later ends with the
        /// missing-Definition warning.
        /// </summary>
        private static void Definition_ToXML(Definition definition, XmlElement parent)
        {
            if (definition == null) return;
            
            XmlElement eDefinition = parent.OwnerDocument.CreateElement("Definition");
            parent.AppendChild(eDefinition);
            
            // The loader finds the two access-info elements by name, not by position.
            DataAccessInfo_ToXML(definition.Source, eDefinition, "SourceDataAccessInfo");
            DataAccessInfo_ToXML(definition.Target, eDefinition, "TargetDataAccessInfo");

            XmlElement eTableMappings = parent.OwnerDocument.CreateElement("TableMappings");
            eDefinition.AppendChild(eTableMappings);
            foreach (var tm in definition.TableMappingCollection.Values)
            {
                TableMapping_ToXML(tm, eTableMappings);
            }
        }

        /// <summary>
        /// Writes the provider name, its display name, the connection string and every connection
        /// property as Name/Value pairs. The loader reads back only ProviderName and
        /// ConnectionString; the display name and properties are not read back.
        /// </summary>
        private static void DataAccessInfo_ToXML(DataAccess.DAConnection conn, XmlNode parent, string rootElementName)
        {
            try
            {
                XmlElement econn = parent.OwnerDocument.CreateElement(rootElementName);
                parent.AppendChild(econn);
                DataAccessInfo info = conn.DataAccessInfo;
                AddElement(econn, "ProviderName", info.ProviderName);
                AddElement(econn, "ProviderDisplayName", conn.Provider.DisplayName);
                XmlElement einfo = AddElement(econn, "ConnectionInformation", "");
                AddElement(einfo, "ConnectionString", info.ConnectionString);
                foreach (var ppt in conn.ConnectionInfo.Properties)
                {
                    XmlElement eppt = AddElement(einfo, "Property", "");
                    AddElement(eppt, "Name", ppt.Key);
                    AddElement(eppt, "Value", ppt.Value);
                }
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot serialize Data Access Info to XML.", e);
            }
        }

        /// <summary>
        /// The root element, ConnectionInformation, ProviderName and ConnectionString are all
        /// required. Any of them missing throws, wrapped with the name of the element being read.
        /// </summary>
        private void DataAccessInfo_FromXML(DataAccessInfo info, XmlNode parent, string rootElementName)
        {
            try
            {
                XmlElement econn = (XmlElement)parent.SelectSingleNode(rootElementName);
                if (econn == null)
                {
                    throw new EngineException("Cannot find '" + rootElementName + "' element.");
                }
                XmlElement einfo = (XmlElement)econn.SelectSingleNode("ConnectionInformation");
                if (einfo == null)
                {
                    throw new EngineException("Cannot find 'ConnectionInformation' element.");
                }
                info.ProviderName = GetElementValue(econn, "ProviderName");
                info.ConnectionString = GetElementValue(einfo, "ConnectionString");
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load Data Access Info from XML (" + rootElementName + ").", e);
            }
        }

        /// <summary>
        /// Enum settings are written by member name, the form TableMapping_FromXML parses. Key
        /// fields carry their caption in a Display attribute that the loader does not read.
        /// </summary>
        private static void TableMapping_ToXML(TableMapping tableMapping, XmlNode parentNode)
        {
            try
            {
                XmlDocument doc = parentNode.OwnerDocument;
                XmlElement eTableMapping = doc.CreateElement("TableMapping");
                parentNode.AppendChild(eTableMapping);

                AddElement(eTableMapping, "SourceTableName", tableMapping.SourceTableName);
                AddElement(eTableMapping, "TargetTableName", tableMapping.TargetTableName);
                AddElement(eTableMapping, "MatchFoundAction", tableMapping.MatchFoundAction.ToString());
                AddElement(eTableMapping, "MatchNotFoundAction", tableMapping.MatchNotFoundAction.ToString());
                AddElement(eTableMapping, "UpdateFieldRule", tableMapping.UpdateFieldRule.ToString());
                AddElement(eTableMapping, "TargetDuplicateAction", tableMapping.TargetDuplicateAction.ToString());
                AddElement(eTableMapping, "BadConversionAction", tableMapping.BadConversionAction.ToString());

                XmlElement eFieldRules = doc.CreateElement("FieldRules");
                eTableMapping.AppendChild(eFieldRules);
                foreach (FieldMappingRule rule in tableMapping.FieldRulesCollection.Values)
                {
                    FieldMappingRule_ToXML(rule, eFieldRules);
                }

                XmlElement eKeyFields = doc.CreateElement("KeyFields");
                eTableMapping.AppendChild(eKeyFields);
                foreach (string key in tableMapping.KeyFields.Keys)
                {
                    XmlElement elm = AddElement(eKeyFields, "KeyField", key);
                    elm.SetAttribute("Display", tableMapping.KeyFields[key].Caption);
                }
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot serialize Table Mapping to XML.", e);
            }
        }
       
        /// <summary>
        /// eProfile receives the Definition element. Each TableMapping is loaded on its own: a
        /// failure is logged, added to the report and sets Warning, and the loop moves to the next
        /// one. Mappings are keyed by target table name, so a second mapping for the same target
        /// table replaces the first. A null result means a table was missing and the mapping was
        /// recorded as bad.
        /// </summary>
        private void LoadTableMappings(XmlElement eProfile)
        {
            XmlElement eTableMappings = (XmlElement)eProfile.SelectSingleNode("TableMappings");
            if (eTableMappings != null)
            {
                foreach (XmlNode eTableMapping in eTableMappings.SelectNodes("TableMapping"))
                {
                    DaltaLio.Engine.Rules.TableMapping tm = null;
                    try
                    {
                        tm = TableMapping_FromXML(eTableMapping);
                        if (tm != null)
                        {
                            m_Mappings.Definition.TableMappingCollection[tm.TargetTableName] = tm;
                        }
                    }
                    catch (System.Exception e)
                    {
                        DaltaLio.Support.Instrumentation.Exception(e);
                        m_Result.ReturnType = LoadErrorTypes.Warning;
                        ConvertExceptionToErrorReport(e, m_Result.ErrorReport);
                    }
                }
            }
            else
            {
                m_Result.ReturnType = LoadErrorTypes.Warning;
                m_Result.ErrorReport.Add("There is no TableMapping dedfined.");
            }
        }

        /// <summary>
        /// Table names and enum settings are optional elements. If either table is missing from its
        /// schema, the mapping goes into BadMapping and null is returned before any key or field is
        /// read. Otherwise key fields and field rules are resolved against the schemas. Valid rules
        /// go into tm and invalid ones into badTM, while tm itself is still returned.
        /// </summary>
        private TableMapping TableMapping_FromXML(XmlNode parentNode)
        {
            DaltaLio.Engine.Rules.TableMapping tm = new DaltaLio.Engine.Rules.TableMapping(m_Mappings.Definition);
            tm.SourceTableName = GetElementValue(parentNode, "SourceTableName", false);
            tm.TargetTableName = GetElementValue(parentNode, "TargetTableName", false);
            tm.MatchFoundAction = 
                SCC.Enumeration.ToEnum<DaltaLio.Engine.Rules.FoundMergeAction>
                    (GetElementValue(parentNode, "MatchFoundAction", false));
            tm.MatchNotFoundAction =
                SCC.Enumeration.ToEnum<DaltaLio.Engine.Rules.NotFoundMergeAction>
                    (GetElementValue(parentNode, "MatchNotFoundAction", false));
            tm.UpdateFieldRule =
                SCC.Enumeration.ToEnum<DaltaLio.Engine.Rules.UpdateFieldRule>
                    (GetElementValue(parentNode, "UpdateFieldRule", false));
            tm.TargetDuplicateAction =
                SCC.Enumeration.ToEnum<TargetDuplicateAction>
                    (GetElementValue(parentNode, "TargetDuplicateAction", false));
            tm.BadConversionAction = SCC.Enumeration.ToEnum<DaltaLio.Engine.Rules.BadConversionAction>
                    (GetElementValue(parentNode, "BadConversionAction", false));


            if (!CheckTables(tm))
            {
                m_Result.BadMapping[tm] = null;
                return null;
            }
            // Created before key fields because LoadKeyFields records unknown key columns on it.
            DaltaLio.Engine.Rules.TableMapping badTM = GetTableMappingCopy(tm);
            tm.KeyFields = LoadKeyFields(tm, badTM, parentNode);
            XmlElement eFieldRules = (XmlElement)parentNode.SelectSingleNode("FieldRules");
            if (eFieldRules != null)
            {
                var fieldrules = eFieldRules.SelectNodes("FieldRule");
                foreach(XmlElement rule in fieldrules)
                {
                    // Rules are keyed by target field name, so a repeated target field keeps the
                    // last rule.
                    DaltaLio.Engine.Rules.FieldMappingRule fm = FieldMappingRule_FromXML(tm, rule);
                    if (fm.IsValid)
                    {
                        tm.FieldRulesCollection[fm.TargetFieldName] = fm;
                    }
                    else
                    {
                        badTM.FieldRulesCollection[fm.TargetFieldName] = fm;
                        // A source field is reported only when the rule reads from a source column
                        // that could not be resolved; constant rules have no source column to
                        // check.
                        if (fm.SourceColumn == null && fm.MergeSource == MergeSource.SourceColumn)
                        {
                            m_Result.GetBadTableMappingReport(badTM).sourceFields.Add(fm.SourceFieldName);
                        }
                        if (fm.TargetColumn == null)
                        {
                            m_Result.GetBadTableMappingReport(badTM).targetFields.Add(fm.TargetFieldName);
                        }
                    }
                }
            }
            return tm;
        }

        /// <summary>
        /// Both tables are checked before returning, so a mapping missing both gets both messages.
        /// For example, a source table Orders absent from the source schema sets Warning and adds
        /// the general message, then the source message naming Orders.
        /// </summary>
        private bool CheckTables(DaltaLio.Engine.Rules.TableMapping tableMapping)
        {
            DataSet srcSchema = m_Mappings.Definition.Source.Schema;
            DataSet tgrSchema = m_Mappings.Definition.Target.Schema;
            string srcError = "";
            if (!srcSchema.Tables.Contains(tableMapping.SourceTableName))
            {
                srcError = string.Format("Table '{0}' is not abailable in Source.", tableMapping.SourceTableName);
            }
            string tgtError = "";
            if (!tgrSchema.Tables.Contains(tableMapping.TargetTableName))
            {
                tgtError = string.Format("Table '{0}' is not abailable in Target.", tableMapping.TargetTableName);
            }
            if ((srcError != "") || (tgtError != ""))
            {
                m_Result.ReturnType = LoadErrorTypes.Warning;
                m_Result.ErrorReport.Add("Some tables defined in TableMapping are not available.");
                if (srcError != "") m_Result.ErrorReport.Add(srcError);
                if (tgtError != "") m_Result.ErrorReport.Add(tgtError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The KeyFields element is required; its absence throws out of TableMapping_FromXML and is
        /// reported by LoadTableMappings as a warning for that mapping. The target table lookup
        /// holds because CheckTables ran first. Key text is used untrimmed, and empty entries are
        /// skipped. A name not found among the target columns is recorded in the bad-mapping report
        /// and on badMapping with a null column, and is left out of the returned dictionary.
        /// </summary>
        private Dictionary<string, DataColumn> LoadKeyFields(DaltaLio.Engine.Rules.TableMapping tableMapping,
                                        DaltaLio.Engine.Rules.TableMapping badMapping, XmlNode parentNode)
        {
            XmlElement eKeyFields = (XmlElement)parentNode.SelectSingleNode("KeyFields");
            if (eKeyFields == null) throw new EngineException("Cannot find Key Fields definition for '" + tableMapping.TargetTableName + "' Table.");
            try
            {
                Dictionary<string, DataColumn> keys = new Dictionary<string, DataColumn>();
                DataTable table = m_Mappings.Definition.Target.Schema.Tables[tableMapping.TargetTableName];
                foreach (XmlNode eKeyField in eKeyFields.SelectNodes("KeyField"))
                {
                    string keyField = eKeyField.InnerText;
                    if (keyField == "") continue;
                    if (table.Columns.Contains(keyField))
                    {
                        keys[keyField] = table.Columns[keyField];
                    }
                    else
                    {
                        m_Result.GetBadTableMappingReport(badMapping).targetKeyFields.Add(keyField);
                        badMapping.KeyFields[keyField] = null;
                    }
                }
                return keys;
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load Key Fields from XML.", e);
            }
        }

        /// <summary>
        /// Copies only the table names and the two match actions; the other settings keep what the
        /// TableMapping constructor gives, and the rule collection starts empty.
        /// </summary>
        private TableMapping GetTableMappingCopy(DaltaLio.Engine.Rules.TableMapping source)
        {
            return new DaltaLio.Engine.Rules.TableMapping(source.Definition)
            {
                SourceTableName = source.SourceTableName,
                TargetTableName = source.TargetTableName,
                MatchFoundAction = source.MatchFoundAction,
                MatchNotFoundAction = source.MatchNotFoundAction,
                FieldRulesCollection = new Dictionary<string, FieldMappingRule>()
            };
        }

        /// <summary>
        /// Writes the rule's stored names plus readable copies: display names of the transformation
        /// and merge source, and captions for both sides. Only SourceFieldName, TargetFieldName,
        /// SourceConstant, Transformation and MergeSource are read back.
        /// </summary>
        private static void FieldMappingRule_ToXML(FieldMappingRule rule, XmlNode parentNode)
        {
            try
            {
                XmlElement eFieldRule = parentNode.OwnerDocument.CreateElement("FieldRule");
                parentNode.AppendChild(eFieldRule);

                AddElement(eFieldRule, "SourceFieldName", rule.SourceFieldName);
                AddElement(eFieldRule, "TargetFieldName", rule.TargetFieldName);
                AddElement(eFieldRule, "SourceConstant", rule.SourceConstant);
                AddElement(eFieldRule, "FieldSource", rule.FieldSource);
                AddElement(eFieldRule, "Transformation", rule.MergeTransformation.ToString());
                AddElement(eFieldRule, "MergeSource", rule.MergeSource.ToString());
                AddElement(eFieldRule, "Transformation_Report", 
                    rule.MergeTransformation.ToEnumElement().DisplayName);
                AddElement(eFieldRule, "MergeSource_Report", 
                    rule.MergeSource.ToEnumElement().DisplayName);

                // The caption is the target column's display name when the column was resolved,
                // and the raw field name otherwise.
                string TargetFieldName = rule.TargetFieldName;
                if (rule.TargetColumn != null)
                {
                    TargetFieldName = DataAccess.DASchema.AccessColumnProperties(rule.TargetColumn).DisplayName;
                }
                AddElement(eFieldRule, "TargetFieldCaption", TargetFieldName);

                // For a resolved source column the caption is its display name; for an unresolved
                // one it stays FieldSource. A constant is quoted, so a constant of 5 is written as
                // '5'.
                string SourceCaption = rule.FieldSource;
                if (rule.MergeSource == MergeSource.SourceColumn)
                {
                    if (rule.SourceColumn != null)
                    {
                        SourceCaption = DataAccess.DASchema.AccessColumnProperties(rule.SourceColumn).DisplayName;
                    }
                }
                else if (rule.MergeSource == MergeSource.Constant)
                {
                    SourceCaption = "'" + rule.SourceConstant + "'";
                }
                AddElement(eFieldRule, "SourceCaption", SourceCaption);
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot serialize Filed Mapping Rule to XML..", e);
            }
        }

        /// <summary>
        /// Source and target field names are required. An empty Transformation becomes NoTransformation,
        /// and an empty MergeSource becomes SourceColumn. Any other unknown name makes Enum.Parse
        /// throw.
        /// </summary>
        private DaltaLio.Engine.Rules.FieldMappingRule FieldMappingRule_FromXML(DaltaLio.Engine.Rules.TableMapping tableMapping, XmlNode parentNode)
        {
            try
            {
                // SourceFieldName is required even for constant rules.
                string SourceFieldName = GetElementValue(parentNode, "SourceFieldName");
                string TargetFieldName = GetElementValue(parentNode, "TargetFieldName");
                string SourceConstant  = GetElementValue(parentNode, "SourceConstant", false);
                string xTransformation = GetElementValue(parentNode, "Transformation", false);
                DataAccess.Transformation Transformation;
                if (xTransformation == "")
                {
                    Transformation = DataAccess.Transformation.NoTransformation;
                }
                else
                {
                    Transformation = (DataAccess.Transformation)
                        Enum.Parse(typeof(DataAccess.Transformation), xTransformation);
                }
                string xMergeSource = GetElementValue(parentNode, "MergeSource", false);
                MergeSource MergeSource;
                if (xMergeSource == "")
                {
                    MergeSource = MergeSource.SourceColumn;
                }
                else
                {
                    MergeSource = (MergeSource)Enum.Parse(typeof(MergeSource), xMergeSource);
                }
                DaltaLio.Engine.Rules.FieldMappingRule rule;
                // Source-column rules are built from both field names; other merge sources use the
                // target name and the constant.
                if (MergeSource == MergeSource.SourceColumn)
                {
                    rule = new DaltaLio.Engine.Rules.FieldMappingRule(tableMapping, SourceFieldName, TargetFieldName, Transformation);
                }
                else
                {
                    rule = new DaltaLio.Engine.Rules.FieldMappingRule(tableMapping, TargetFieldName, Transformation, MergeSource, SourceConstant);
                }
                // A column is assigned only when found, and the caller sorts the rule into the
                // valid or bad set by IsValid. The table lookups rely on CheckTables having
                // confirmed both tables.
                var target = m_Mappings.Definition.Target;
                var tname = tableMapping.TargetTableName;
                if (target.Schema.Tables[tname].Columns.Contains(TargetFieldName))
                {
                    rule.TargetColumn = target.Schema.Tables[tname].Columns[TargetFieldName];
                }
                if (MergeSource == MergeSource.SourceColumn)
                {
                    var source = m_Mappings.Definition.Source;
                    var sname = tableMapping.SourceTableName;
                    if (source.Schema.Tables[sname].Columns.Contains(SourceFieldName))
                    {
                        rule.SourceColumn = source.Schema.Tables[sname].Columns[SourceFieldName];
                    }
                }
                return rule;
            }
            catch (System.Exception e)
            {
                throw new EngineException("Cannot load Filed Mapping Rule from XML.", e);
            }
        }
        
        /// <summary>
        /// A null value leaves the element with no text. The element is returned so callers can add
        /// children, as the ConnectionInformation and Property elements do.
        /// </summary>
        private static XmlElement AddElement(XmlNode parent, string elementName, string elementValue)
        {
            XmlElement elm = parent.OwnerDocument.CreateElement(elementName);
            if (elementValue != null)
            {
                elm.InnerText = elementValue;
            }
            parent.AppendChild(elm);
            return elm;
        }

        private static string GetElementValue(XmlNode parent, string elementName)
        {
            return GetElementValue(parent, elementName, true);
        }

        /// <summary>
        /// Returns the trimmed text of the first child element with that name. A missing element
        /// throws when bWithException is true and otherwise returns an empty string, which the
        /// caller cannot tell apart from an element that is present but empty.
        /// </summary>
        private static string GetElementValue(XmlNode parent, string elementName, bool bWithException)
        {
            XmlElement elm = (XmlElement)parent.SelectSingleNode(elementName);
            if (elm == null)
            {
                if (bWithException) throw new EngineException("Cannot find '" + elementName + "' element in XML.");
                return "";
            }
            return elm.InnerText.Trim();
        }

        /// <summary>
        /// Adds one line per exception, outermost first. For example, an EngineException "Cannot
        /// load Table Mapping." wrapping "Cannot find Key Fields definition for 'X' Table." adds
        /// those two lines in that order.
        /// </summary>
        static void ConvertExceptionToErrorReport(System.Exception e, List<string> errorReport)
        {
            for (System.Exception ex = e; ex != null; ex = ex.InnerException)
            {
                errorReport.Add(ex.Message);
            }
        }
    }
    #endregion
}
