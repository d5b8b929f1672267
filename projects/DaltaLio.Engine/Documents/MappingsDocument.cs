/*
 * Pairs a DocumentHeader with a Definition that holds source and target connections, and reads or
 * writes itself as XML through ProfilePersistance. ResetDefinition closes both connections before
 * dropping the Definition. Reload keeps the existing connections when Compare matches them to the
 * ones passed in, closes and replaces those that differ, and then reads the mappings from XML.
 */
using System.Xml;
using EVRIVIK.Common;
using DaltaLio.Engine.Rules;
using DaltaLio.DL.DataAccess;
using DaltaLio.Support;

namespace DaltaLio.Engine.Documents
{
    public class MappingsDocument
    {
        private DocumentHeader m_Header;
        private Definition m_Definition;

        /// <summary>
        /// Constructor
        /// </summary>
        public MappingsDocument()
        {
            // No parent profile is passed, so renaming this header triggers no NameChanged call.
            m_Header = new DocumentHeader(null);
            Init();
        }
        /// <summary>
        /// Initialize all the members as after construction
        /// </summary>
        public void Init()
        {
            m_Header.Init();
            ResetDefinition();
        }

        public DocumentHeader Header
        {
            get
            {
                return m_Header;
            }
        }

        public Definition Definition
        {
            get
            {
                return m_Definition;
            }
            set
            {
                m_Definition = value;
            }
        }

        public void ResetDefinition()
        {
            // Mappings are reset and both connections closed before the reference is cleared, so
            // they are released rather than just dropped.
            if (m_Definition != null)
            {
                m_Definition.ResetMapping();
                if (m_Definition.Source != null) m_Definition.Source.Close();
                if (m_Definition.Target != null) m_Definition.Target.Close();
            }
            m_Definition = null;
        }

        public XmlDocument XML
        {
            get
            {
                return ProfilePersistance.Mappings_ToXML(this);
            }
        }

        public LoadResult Reload(XmlDocument doc)
        {
            // Dereferences Definition, so a Definition must already exist; its current connections
            // are passed in as the candidates for replacement.
            return Reload(doc, Definition.Target, Definition.Source);
        }

        public LoadResult Reload(XmlDocument doc, DAConnection target, DAConnection source)
        {
            if (Definition != null)
            {
                bool bTGDiff, bSDiff;
                // When Compare returns false the old target is closed and the passed one takes its
                // place; a null current Target stays null and the passed target is not stored.
                if (
                    Definition.Target != null && 
                    !DAConnectionInfo.Compare(Definition.Target.ConnectionInfo, target.ConnectionInfo, out bTGDiff, out bSDiff)
                )
                {
                    m_Definition.Target.Close();
                    m_Definition.Target = target;
                }
                if (
                    Definition.Source != null && 
                    !DAConnectionInfo.Compare(Definition.Source.ConnectionInfo, source.ConnectionInfo, out bTGDiff, out bSDiff)
                )
                {
                    m_Definition.Source.Close();
                    m_Definition.Source = source;
                }
                // Mappings are cleared before loading so the XML starts from an empty mapping set
                // even when the connections were kept.
                m_Definition.ResetMapping();
            }
            else
            {
                Definition = new Definition(target, source);
            }
            return ProfilePersistance.Mappings_FromXML(this, doc);
        }
    }
}
