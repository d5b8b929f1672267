/*
 * Top-level profile that owns a DocumentHeader wired back to it and an optional MappingsDocument.
 * Init resets the header and releases the mappings. LoadFromXML runs Init before
 * ProfilePersistance fills the document, so no earlier content survives a load.
 */
using System;
using System.Xml;
using EVRIVIK.Common;
using DaltaLio.Engine.Rules;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.Engine.Documents
{
    public class ProfileDocument
    {
        #region Constructors Lifecycle control

        public ProfileDocument()
        {
            m_Header = new DocumentHeader(this);
            Init();
        }

        public ProfileDocument(string profileName)
        {
            m_Header = new DocumentHeader(this);
            Init();
            // Sets the field directly after Init, bypassing the Name setter, so CreationTime keeps
            // the Init stamp and NameChanged is not called.
            m_Header.m_Name = profileName;
        }

        public void Init()
        {
            Header.Init();
            // Mappings.Init closes the Definition connections before the reference is dropped.
            if(m_Mappings != null) m_Mappings.Init();
            m_Mappings = null;
        }

        public void Reset()
        {
            Init();
        }

        #endregion


        #region Get/Set

        public DocumentHeader Header
        {
            get
            {
                return m_Header;
            }
        }

        public MappingsDocument Mappings
        {
            get
            {
                return m_Mappings;
            }
            set
            {
                m_Mappings = value;
            }
        }


        #endregion

        #region XML import/export
        public XmlDocument XML
        {
            get
            {
                return ProfilePersistance.Profile_ToXML(this);
            }
        }

        public LoadResult LoadFromXML(XmlDocument doc)
        {
            Init();
            return ProfilePersistance.Profile_FromXML(this, doc);
        }

        /// <summary>
        /// Called from the header's Name setter; when the mappings header has an empty name, its
        /// CreationTime is restamped to now.
        /// </summary>
        public void NameChanged()
        {
            if (Mappings != null && Mappings.Header.Name == "")
            {
                Mappings.Header.CreationTime = DateTime.Now;
            }
        }

        #endregion

        #region Members
        private DocumentHeader m_Header;
        private MappingsDocument m_Mappings;
        #endregion
    }
}
