/*
 * Gives one way to read and write files across several kinds of storage: local or share paths,
 * FTP, HTTP(S), resources embedded in assemblies, inline base64 data URIs, mail attachments looked
 * up by content id, and streams supplied by the caller. ParseURI turns a location string into a
 * protocol-specific Settings object and a prepared path. GetStream and PutStream then ask those
 * settings for a new Reader or Writer, which for most protocols does the access inside an
 * impersonation scope. Readers record a file name, content type and length. A missing type is
 * inferred from the extension or from byte signatures in a MIME table loaded on first use. The
 * returned ReaderStream disposes its reader when it is closed, so callers need to manage only the
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Xml;
using System.Xml.XPath;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Reflection;
using static EVRIVIK.Reflection.EnumElement;
using EVRIVIK.Security.Crypt;
using EVRIVIK.Security.Windows;
using static EVRIVIK.Security.Windows.UserAccount;

namespace EVRIVIK.Net.Internet
{
  /// <summary>   
  /// Provides mechanism to access network file system transparently
  /// </summary>
  public class NetFile : NetFilePath
    {
        private static RegexAssistant s_reaProtocol;
        /// <summary>
        /// Reader created by the most recent GetStream call, kept so the Resolved* properties can
        /// report what it found. Each GetStream call replaces it. It stays set after its stream is
        /// closed, because Reader.Dispose clears only its stream field and keeps the name, type and
        /// length.
        /// </summary>
        private Reader m_rdr;

        #region Protocol specific settings, and other classes

        /// <summary>
        /// enum AccessProtocol defines the supported protocols
        /// to request file access using URI
        /// </summary>
        [DefaultValue(AccessProtocol.Undefined)]
        public enum AccessProtocol
        {
            /// <summary>
            /// Returned only by Reader.Protocol and Writer.Protocol when they have no settings.
            /// Passing it to ParseURI means the protocol is detected from the URI.
            /// </summary>
            Undefined,
            UNC,
            FTP,
            Web,
            Asm,
            /// <summary>
            /// Used for URIs that start with data: in any letter case.
            /// </summary>
            Base64,
            /// <summary>
            /// Used for URIs that start with cid: in any letter case. The rest of the URI is the
            /// key into EmailSettings.Attachments.
            /// </summary>
            Email,
            Custom
        }

        /// <summary>
        /// Base class to define abstract protocol settings
        /// </summary>
        public abstract class Settings
        {
            /// <summary>
            /// Stays null unless Load finds an Impersonation group. Reader.GetStream and
            /// Writer.PutStream pass it to Impersonate around the actual access.
            /// </summary>
            public Identity ImpersonationCredentials;

            /// <summary>
            /// Lets the two-argument ParseURI compare the detected protocol with the one the caller
            /// asked for.
            /// </summary>
            public abstract AccessProtocol Protocol { get; }

            /// <summary>
            /// Called once by ParseURI with the original URI and the path after the scheme. The
            /// result becomes both the path handed to readers and writers and BaseURI.
            /// </summary>
            internal abstract string PrepareFullFilePath
                (string uri, string path);
            /// <summary>
            /// Called each time NetFile.GetStream runs, so every read gets a new reader and its own
            /// resolved metadata.
            /// </summary>
            internal abstract Reader CreateReader();
            internal abstract Writer CreateWriter();            

            /// <summary>
            /// Set by ParseURI to the prepared path. PathAddition measures against it, and the web
            /// reader and writer post to it when PostToBaseURI is set.
            /// </summary>
            public string BaseURI { get; internal set; }

            /// <summary>
            /// The base version returns the path unchanged. Only UNCSettings overrides it, to
            /// anchor relative paths.
            /// </summary>
            public virtual string NormalizePath(string strPath)
            {
                return strPath;
            }

            public string PathAddition(string strPath)
            {
                if (BaseURI != strPath)
                {
                    // SafeSubstring is used so that a strPath shorter than BaseURI does not index
                    // past its end.
                    string addition = strPath.SafeSubstring(BaseURI.Length);

                    if (addition.IsNotEmpty() && 
                        (addition[0] == PathDelimiter[0]))
                    {
                        addition = addition.SafeSubstring(1);
                    }

                    return addition;
                }
                return "";

            }                        

            /// <summary>
            /// Loads the settings shared by all protocols. Derived classes call this first and then
            /// read their own group.
            /// </summary>
            public virtual void Load(ConfigurationNode cfg)
            {
                // define impersonation settings
                if (cfg.GroupExists("Impersonation"))
                {
                    // create the identity for impersonation
                    ImpersonationCredentials =
                        new Identity(cfg.GetGroup("Impersonation"));
                }
            }

            /// <summary>
            /// Separator that PathAddition strips after BaseURI. It is "/" unless a subclass
            /// overrides it.
            /// </summary>
            internal virtual string PathDelimiter
            {
                get { return "/"; }
            }
        }


        public class STREAMSettings : Settings
        {
            /// <summary>
            /// Must be set by the caller after ParseURI creates these settings. CreateReader throws
            /// if it is still null when GetStream runs.
            /// </summary>
            public StreamProvider Provider;            

            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.Custom; }
            }

            /// <summary>
            /// What a StreamProvider returns. The reader copies the content type and length into
            /// its metadata and returns the stream as the file content.
            /// </summary>
            public class StreamProviderResponse
            {
                public Stream Stream { get; set; }
                public int ContentLength { get; set; }
                public string ContentType { get; set; }                
            }

            public delegate StreamProviderResponse StreamProvider(string tokenAsPath);

            internal override Reader CreateReader()
            {
                if (Provider == null)
                {
                    throw new InvalidOperationException("Custom reader requires stream provider");
                }

                return new STREAMReader(this);
            }

            internal override Writer CreateWriter()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// The token is passed on unchanged. There is no file system to resolve it against.
            /// </summary>
            internal override string PrepareFullFilePath(string uri, string path)
            {
                return path;
            }
        }


        public class ASMSettings : Settings
        {
            public override AccessProtocol Protocol
            { 
                get { return AccessProtocol.Asm;} 
            }

            internal override Reader CreateReader()
            {
                return new ASMReader(this);
            }

            internal override Writer CreateWriter()
            {
                throw new NotSupportedException();
            }


            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                return path;
            }

            /// <summary>
            /// Chooses the separator for PathAddition from BaseURI. A base such as
            /// "Lib.dll,Ns.Resources" already contains a comma, so "." is used; a base with no
            /// comma uses ",".
            /// </summary>
            internal override string PathDelimiter
            {
                get { return BaseURI.Contains(",") ? "." : ","; }
            }
        }


        /// <summary>
        /// Settings for local and share paths. Relative paths are resolved against RootLocation,
        /// which configuration can override.
        /// </summary>
        public class UNCSettings : Settings
        {
            /// <summary>
            /// Compiled on the first ValidatePath call and then shared.
            /// </summary>
            private static RegexAssistant s_reaValidatePath;

            /// <summary>
            /// Read from FileUtils when the type is initialised. Each new UNCSettings copies it
            /// into RootLocation, so changing it later affects only instances created afterwards.
            /// </summary>
            public static string DefaultRootLocation = FileUtils.DefaultRootLocation;

            public string RootLocation = DefaultRootLocation;

            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.UNC; }
            }

            /// <summary>
            /// Anchors relative paths at RootLocation and leaves rooted ones alone. With
            /// RootLocation "D:\store", "docs\a.txt" becomes "D:\store\docs\a.txt".
            /// </summary>
            public override string NormalizePath(string strPath)
            {
                if (!System.IO.Path.IsPathRooted(strPath))
                {
                    return System.IO.Path.Combine(RootLocation, strPath);
                }

                return strPath;                
            }

            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                // strip the protocol
                return path;
            }

            /// <summary>
            /// Accepts an optional drive letter, "." or "..", then a slash or backslash, then at
            /// least one more character. "C:\data\a.txt", "\\server\share\x", "/tmp/x" and "./x"
            /// pass. "a.txt" and "C:a.txt" fail.
            /// </summary>
            internal static bool ValidatePath(string uri)
            {
                const string constUNCPattern =
                    @"^(([a-zA-Z]:)|(\.)|(\.\.))?[/\x5C].+";

                if (s_reaValidatePath == null)
                {
                    s_reaValidatePath =
                        new RegexAssistant(constUNCPattern);
                }

                return s_reaValidatePath.IsMatch(uri);
            }

            internal override Reader CreateReader()
            {
                return new UNCReader(this);
            }

            internal override Writer CreateWriter()
            {
                return new UNCWriter(this);
            }

            /// <summary>
            /// Applies the base impersonation settings first. If there is no UNC group,
            /// RootLocation keeps the default copied at construction.
            /// </summary>
            public override void Load(ConfigurationNode cfg)
            {
                base.Load(cfg);

                if (!cfg.GroupExists("UNC"))
                {
                    return;
                }

                ConfigurationNode nodeUNC = cfg.GetGroup("UNC");
                // define root location
                if (nodeUNC.SettingExists("RootLocation"))
                {
                    RootLocation = nodeUNC["RootLocation"];
                }
            }
        }

        public class FTPSettings : Settings
        {
            /// <summary>
            /// Set by Load from the FTP Credentials group, or by PrepareFullFilePath when the path
            /// carries a user. Whichever runs last wins.
            /// </summary>
            public Identity ConnectionCredentials;            

            private static RegexAssistant s_reaValidatePath;

            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.FTP; }
            }            

            internal override Reader CreateReader()
            {
                return new FTPReader(this);
            }

            internal override Writer CreateWriter()
            {
                return new FTPWriter(this);
            }

            /// <summary>
            /// An empty value makes FTPReader download into the system temp path and turns on
            /// profile loading under impersonation.
            /// </summary>
            public string TempFolder = "";
            private const string constFTPPattern =
            @"^((?<USER>[\w_][\w_\\]*)\:(?<PWD>[\w_]*)@)?(([\w_-])+\.)+(([\w_-])+)";

            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                // verify format
                if (s_reaValidatePath == null)
                {
                    s_reaValidatePath =
                        new RegexAssistant(constFTPPattern);
                }

                // The match is not checked for success. When it fails, both groups have no
                // captures and the user and password stay empty.
                Match mtchFTP = s_reaValidatePath.Match(path);
                string strUser = "";
                string strPwd = "";

                Group grpUser = mtchFTP.Groups["USER"];
                Group grpPwd = mtchFTP.Groups["PWD"];

                if (grpUser.Captures.Count > 0)
                {
                    strUser = grpUser.Captures[0].Value;
                }

                if (grpPwd.Captures.Count > 0)
                {
                    strPwd = grpPwd.Captures[0].Value;
                }

                // Credentials are replaced only when the path names a user, so those loaded from
                // configuration survive paths without a prefix.
                if (!strUser.IsNullOrEmpty())
                {
                    ConnectionCredentials =
                        new Identity(strUser, strPwd);
                }

                // If there is no '@', IndexOf gives -1 and pos + 1 is 0, so the whole path is
                // kept.
                int pos = path.IndexOf('@');
                path = path.SafeSubstring(pos + 1);

                return @"ftp://" + path;
            }            

            internal static bool ValidatePath(string uri)
            {
                Match mtchFTP =
                    new RegexAssistant(
                    constFTPPattern).Match(uri);
                // ..just in case..
                return mtchFTP.Success;
            }

            /// <summary>
            /// Reads the FTP group after the base impersonation settings. TempFolder is assigned
            /// from the group even when that setting is absent.
            /// </summary>
            public override void Load(ConfigurationNode cfg)
            {
                base.Load(cfg);

                if (!cfg.GroupExists("FTP"))
                {
                    return;
                }

                ConfigurationNode nodeFTP = cfg.GetGroup("FTP");
                // define ftp credentials settings
                if (nodeFTP.GroupExists("Credentials"))
                {
                    // create the identity for ftp
                    ConnectionCredentials =
                        new Identity(nodeFTP.GetGroup("Credentials"));
                }

                TempFolder = nodeFTP["TempFolder"];
            }           
        }

        public class WebSettings : Settings
        {
            public Identity RequestCredentials;
            /// <summary>
            /// When a caller sets this, readers and writers use it without disposing it, so the
            /// caller keeps ownership. When it is null, each request opens and disposes its own
            /// connection.
            /// </summary>
            public HttpPost.Connection Connection; // to reuse the connection for
            // multiple calls
            public string RequestMethod = "";
            public string RequestContentType = "";
            public string RequestContentData = "";
            /// <summary>
            /// Zero leaves the connection's default timeout in place. Only nonzero values are
            /// applied to connections that WebReader creates.
            /// </summary>
            public int RequestTimeout;
            public string FileNameFormKey = ""; // parameter name if different than
            // the actual resource object name that the service recognizes                
            public bool PostToBaseURI;        // set to true if the request body
            // must contain the resource name/path in the form fields

            private static RegexAssistant s_reaValidatePath;

            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.Web; }
            }

            internal override Reader CreateReader()
            {
                return new WebReader(this);
            }

            internal override Writer CreateWriter()
            {
                return new WebWriter(this);
            }

            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                // no changes
                return uri;
            }

            /// <summary>
            /// Rejects text that starts with a drive letter and colon. Otherwise it needs one or
            /// more dot-separated word labels and an optional ":port". The match is anchored only
            /// at the start, so "example.com/a/b" passes, as does most unrooted text that begins
            /// with a word character.
            /// </summary>
            internal static bool ValidatePath(string uri)
            {
                const string constHTTPPattern =
                    @"^(?![a-zA-Z]:)(([\w_-])+\.)*(([\w_-])+)(:[0-9]+)?";

                if (s_reaValidatePath == null)
                {
                    s_reaValidatePath =
                        new RegexAssistant(constHTTPPattern);
                }

                return s_reaValidatePath.IsMatch(uri);
            }

            /// <summary>
            /// Reads the Web group. Method, ContentType and Timeout are optional here, while
            /// ContentData, PostToBaseURI and FileNameFormKey are always assigned from the group's
            /// indexer.
            /// </summary>
            public override void Load(ConfigurationNode cfg)
            {
                base.Load(cfg);

                if (!cfg.GroupExists("Web"))
                {
                    return;
                }

                ConfigurationNode nodeFTP = cfg.GetGroup("Web");
                // define web credentials settings
                if (nodeFTP.GroupExists("Credentials"))
                {
                    // create the identity for web requests
                    RequestCredentials =
                        new Identity(nodeFTP.GetGroup("Credentials"));
                }
                
                if (nodeFTP.GroupExists("Request"))
                {
                    ConfigurationNode nodeRequest =
                        nodeFTP.GetGroup("Request");

                    if (nodeRequest.SettingExists("Method"))
                    {
                        RequestMethod = nodeRequest["Method"];
                    }
                    

                    if (nodeRequest.SettingExists("ContentType"))
                    {
                        RequestContentType = nodeRequest["ContentType"];
                    }

                    RequestContentData = nodeRequest["ContentData"];
                    // The configuration value is converted to bool by the node's indexer.
                    PostToBaseURI = nodeRequest["PostToBaseURI"];
                    FileNameFormKey = nodeRequest["FileNameFormKey"];

                    if (nodeRequest.SettingExists("Timeout"))
                    {
                        RequestTimeout = nodeRequest["Timeout"];
                    }
                }

            }
        }

        /// <summary>
        /// Base 64 encoding must always include path specification
        /// ex:
        /// <blockquote>
        /// &lt;img src=data:image/jpeg;base64,/9j/4AAQSkZJRgABAQEASABIAAD/...&lt;/img>
        /// </blockquote>
        /// </summary>
        public class Base64Settings : Settings
        {
            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.Base64; }
            }

            internal override Reader CreateReader()
            {
                return new Base64Reader(this);
            }

            internal override Writer CreateWriter()
            {
                throw new NotSupportedException();
            }


            /// <summary>
            /// Keeps the whole "type;base64,data" text. Base64Reader parses it.
            /// </summary>
            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                return path;
            }

            internal override string PathDelimiter
            {
                get { return BaseURI.Contains(",") ? "." : ","; }
            }
        }

        
        /// <summary>
        /// Settings for cid: URIs. The path after "cid:" is a key into Attachments, which the
        /// caller fills before reading. The protocol supports reading only.
        /// </summary>
        public class EmailSettings : Settings
        {
            /// <summary>
            /// Stays null unless the caller assigns it. EmailReader then returns null for every
            /// path.
            /// </summary>
            public Dictionary<string, Attachment> Attachments;            

            public override AccessProtocol Protocol
            {
                get { return AccessProtocol.Email; }
            }

            internal override Reader CreateReader()
            {
                return new EmailReader(this);
            }

            internal override Writer CreateWriter()
            {
                throw new NotSupportedException();
            }

            internal override string PrepareFullFilePath
                (string uri, string path)
            {
                return path;
            }

            internal override string PathDelimiter
            {
                get { return BaseURI.Contains(",") ? "." : ","; }
            }


            /// <summary>
            /// A copy of a mail attachment's bytes and media type, held so the reader can serve it
            /// after the mail object is gone.
            /// </summary>
            public class Attachment
            {
                public Attachment() { }

                /// <summary>
                /// Rewinds the attachment stream to its start before copying so that the bytes are
                /// complete. It rewinds again afterwards so the attachment stays readable by other
                /// code.
                /// </summary>
                public Attachment(AttachmentBase att)
                {
                    att.ContentStream.Position = 0;
                    Data = att.ContentStream.ReadStream();
                    ContentType = att.ContentType.MediaType;
                    att.ContentStream.Position = 0;
                }

                public byte[] Data { get; set; }
                public string ContentType { get; set; }
            }
        }


        #endregion

        /// <summary>
        /// Guards the one-time load of the MIME table, so that concurrent first callers share a
        /// single XmlDocument.
        /// </summary>
        static object s_MIMELock = new object();
        static XmlDocument s_MIMEDictionary;
        /// <summary>
        /// Loads the embedded MIMEReference.xml resource on the first call and returns the same
        /// document after that. The lookups below query its Map elements through the Extension,
        /// Type, Default and Signature children.
        /// </summary>
        private static XmlDocument MIMEDictionary()
        {
            lock (s_MIMELock)
            {
                if (s_MIMEDictionary == null)
                {
                    s_MIMEDictionary = new XmlDocument();
                    s_MIMEDictionary.LoadXml(
                        ResourceStream.ReadResource(typeof(NetFile), "MIMEReference.xml")
                        );
                }

                return s_MIMEDictionary;
            }
        }

        /// <summary>
        /// Maps a file extension, with or without a leading dot and in any case, to the Type of the
        /// first Map whose Extension matches. For ".PNG" the query uses "png". If there is no
        /// match, or the text contains an apostrophe, it returns application/octet-stream rather
        /// than an empty string. strExt must not be null.
        /// </summary>
        public static string Ext2ContentType(string strExt)
        {
            XmlDocument xdoc = MIMEDictionary();
            strExt = strExt.ToLower();

            if (strExt.StartsWith("."))
            {
                strExt = strExt.SafeSubstring(1);
            }

            // An apostrophe would end the quoted literal inside the XPath expression below, so
            // such input goes straight to the fallback type.
            if (strExt.Contains("'"))
            {
                return "application/octet-stream";
            }

            string strXPath = String.Format(
                "//Map[./Extension/text()='{0}']/Type",
                strExt
                );

            XmlElement xeltType =
                xdoc.SelectSingleNode(strXPath) as XmlElement;

            if (xeltType == null)
            {
                return "application/octet-stream";
            }

            return xeltType.InnerText;
        }

        /// <summary>
        /// Reverse lookup. It returns the Extension of the Map whose Type matches and whose Default
        /// is "Y", so that a type listed under several extensions gives a single answer. The result
        /// has no leading dot, and it is "" when nothing matches or the input contains an
        /// apostrophe.
        /// </summary>
        public static string ContentType2Ext(string strType)
        {
            XmlDocument xdoc = MIMEDictionary();
            strType = strType.ToLower();

            if (strType.Contains("'"))
            {
                return "";
            }

            string strXPath = String.Format(
                "//Map[./Type/text()='{0}' and ./Default/text()='Y']/Extension",
                strType
                );

            XmlElement xeltExt =
                xdoc.SelectSingleNode(strXPath) as XmlElement;

            if (xeltExt == null)
            {
                return "";
            }

            return xeltExt.InnerText;
        }


        /// <summary>
        /// Sniffs content by comparing each Signature's hex bytes with the input at that
        /// Signature's offset attribute, in document order. The first match returns its Map's Type.
        /// Null, empty or unmatched input gives "".
        /// </summary>
        public static string Bytes2ContentType(byte[] bytes)
        {            
            if(bytes == null || bytes.Length == 0)
            {
                return "";
            }

            XmlDocument xdoc = MIMEDictionary();

            string strXPath = "//Map[.//Signature]";

            foreach(XmlElement xel in xdoc.SelectNodes(strXPath))
            {
                foreach(var x in xel.SelectNodes(".//Signature"))
                {
                    XmlElementAssistant xea = ((XmlElement)x).AssistedElement(null);
                    byte[] sig = ByteArray.FromHex(xea.Text.TextValue);
                    int offset = xea["offset"];

                    // Compares sig.Length bytes of the input, starting at offset, with the whole
                    // signature.
                    if (ByteArray.Equal(sig, 0, bytes, offset, sig.Length))
                    {
                        return xel.AssistedElement(null)["./Type"];
                    }
                }
            }

            return "";
        }

        // default constructor is not allowed
        internal NetFile(string strFullPath, Settings settings) :
            base(strFullPath, settings) { }
        
        public NetFile(string strFullFilePath) : base(strFullFilePath) { }
        public NetFile(AccessProtocol protocol, string strFullFilePath) :
            base(protocol, strFullFilePath) { }

        /// <summary>
        /// Sets NetFile to read mode and returns Read-Only Stream
        /// </summary>
        /// <returns>Stream</returns>
        public Stream GetStream()
        {
            // Inherited from NetFilePath. It runs before the reader is created so the reader sees
            // the final Path.
            NormalizePath();
            m_rdr = m_Settings.CreateReader();
            return m_rdr.GetStream(Path);
        }

        /// <summary>
        /// Reads the entire file content
        /// </summary>
        /// <returns>file content</returns>
        public byte[] ReadStream()
        {
            using(Stream stm = GetStream())
            {                
                return BinaryIO.ReadStream(stm);
            }
        }

        /// <summary>
        /// Stores the file name resolved by the settings.
        /// It is available only after GetStream method.
        /// </summary>
        public string ResolvedFileName
        {
            get
            {
                if(m_rdr != null)
                {
                    return m_rdr.m_FileName;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Stores the content type resolved by the settings.
        /// It is available only after GetStream method.
        /// </summary>
        public string ResolvedContentType
        {
            get
            {
                if (m_rdr != null)
                {
                    return m_rdr.m_ContentType;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Stores the content length resolved by the settings.
        /// It is available only after GetStream method.
        /// </summary>
        public long ResolvedContentLength
        {
            get
            {
                if (m_rdr != null)
                {
                    return m_rdr.m_ContentLength;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Creates a new writer per call and writes fileStream to the normalised path. Protocols
        /// whose settings cannot write throw NotSupportedException here.
        /// </summary>
        public void PutStream(Stream fileStream)
        {
            NormalizePath();
            m_Settings.CreateWriter().PutStream(fileStream, m_Path);
        }

        #region protected parsing


        /// <summary>
        /// Retrieves the protocol settings to access the file.
        /// If the uri has no protocol prefix, the protocol is
        /// detected from the path format, defaulting to File.
        /// </summary>
        /// <param name="uri">resource location</param>
        /// <param name="path">the file path prepared for the protocol</param>
        /// <returns>Returns the settings that indicate how to read the file based
        /// on a resourse location</returns>
        internal static Settings ParseURI
            (string uri, out string path)
        {            
            string protocol = "";
            Settings settings;

            // data: and cid: have no "//", so the scheme regex below would not split them. They
            // are matched first, ignoring case, and the prefix is cut by length.
            if (uri.ToUpper().StartsWith("DATA:"))
            {
                protocol = "DATA";
                path = uri.Substring("DATA:".Length);
            }
            else
            if (uri.ToUpper().StartsWith("CID:"))
            {
                protocol = "CID";
                path = uri.Substring("CID:".Length);
            }
            else
            {            
                // The scheme group is optional. "C:\x" has no "://", so it becomes the whole PATH
                // with an empty protocol.
                const string constUrlProtocol =
                    @"((?<PROTOCOL>\w+)\://)?(?<PATH>.+)";
                
                if (s_reaProtocol == null)
                {
                    s_reaProtocol = new RegexAssistant(constUrlProtocol);
                }

                Match mtchHostPath = s_reaProtocol.Match(uri);
                Group grpPro = mtchHostPath.Groups["PROTOCOL"];
                Group grpPath = mtchHostPath.Groups["PATH"];

                if (grpPro.Captures.Count > 0)
                {
                    // Upper-cased so the switch statements below can compare against constant
                    // names whatever case the URI used.
                    protocol = grpPro.Captures[0].Value.ToUpper();
                }

                path = grpPath.Captures[0].Value;
            }

            // start with most unique
            if (protocol.IsNullOrEmpty())
            {
                if (UNCSettings.ValidatePath(path))
                {
                    protocol = "FILE";
                }
                else if (WebSettings.ValidatePath(path))
                {
                    protocol = "HTTP";
                }
                else if (FTPSettings.ValidatePath(path))
                {
                    protocol = "FTP";
                }
                else
                {
                    protocol = "FILE";
                }
            }
            else
            {
                bool bValid = false;

                switch (protocol)
                {
                    case "FILE":
                        bValid = UNCSettings.ValidatePath(path);
                        break;
                    case "FTP":
                        bValid = FTPSettings.ValidatePath(path);
                        break;
                    case "HTTP":
                    case "HTTPS":
                        bValid = WebSettings.ValidatePath(path);
                        break;
                    // Schemes without a pattern, such as RES, ASM, STREAM, DATA and CID, are
                    // accepted here. Unknown schemes are rejected by the next switch instead.
                    default:
                        bValid = true;
                        break;
                }

                if (!bValid)
                {
                    throw new ArgumentException(
                        "The URI format does not match the speified protocol."
                        );
                }

            }


            settings = null;

            switch (protocol)
            {
                case "FILE":
                    settings = new UNCSettings();
                    break;
                case "FTP":
                    settings = new FTPSettings();
                    break;
                case "HTTP":
                case "HTTPS":
                    settings = new WebSettings();
                    break;
                case "RES":
                case "ASM":
                    settings = new ASMSettings();
                    break;
                case "STREAM":
                    settings = new STREAMSettings();
                    break;
                case "DATA":
                    settings = new Base64Settings();
                    break;
                case "CID":
                    settings = new EmailSettings();
                    break;
            }

            if (settings == null)
            {
                throw new NotSupportedException(
                    "The requested protocol is unrecognized or unsupported."
                    );
            }

            // PrepareFullFilePath may have side effects, such as the FTP settings taking
            // credentials out of the path, so it runs once on the fresh settings object.
            path = settings.PrepareFullFilePath(uri, path);
            settings.BaseURI = path;
            return settings;
        }


        internal static Settings ParseURI
            (AccessProtocol protocol, string uri, out string path)
        {
            if (protocol != AccessProtocol.Undefined)
            {
                Settings settings = ParseURI(uri, out path);
                if(settings.Protocol != protocol)
                {
                    bool bValid = true;

                    if (protocol == AccessProtocol.FTP &&
                        settings.Protocol == AccessProtocol.Web)
                    {
                        // Reaching this point means the FTP pattern failed. In that case bValid
                        // stays true and the mismatch error is thrown.
                        bValid = !FTPSettings.ValidatePath(uri);
                    }

                    if (bValid)
                    {
                        throw new ArgumentException(
                            "The URI format does not match the speified protocol."
                            );
                    }

                    settings = new FTPSettings();
                    // The whole original URI is prepared, so any "user:password@" prefix is still
                    // present to be taken out as credentials.
                    path = settings.PrepareFullFilePath(uri, uri);
                    settings.BaseURI = path;
                }

                return settings;
            }
            else
            {
                return ParseURI(uri, out path);
            }
        }



        #endregion 


        #region Readers

        /// <summary>
        /// Base for protocol readers. GetStream opens the content once per reader and wraps it so
        /// that closing the stream disposes the reader. The file name, content type and length are
        /// left in fields for NetFile to report.
        /// </summary>
        internal abstract class Reader : IDisposable
        {            

            internal Reader(Settings settings)
            {
                m_Settings = settings;                
                // Runs from the base constructor, before any subclass constructor body. Overrides
                // must not depend on subclass fields.
                _Init();
            }

            protected virtual void _Init()
            {
                // ..place holder..
            }

            protected Settings m_Settings;
            protected internal ReaderStream m_Stream;

            protected internal string m_ContentType;
            protected internal string m_FileName;
            protected internal long m_ContentLength;

            /// <summary>
            /// Wraps the opened content so that closing it also disposes the owning reader, letting
            /// callers manage only the stream.
            /// </summary>
            internal class ReaderStream : PassThroughStream
            {                
                internal Reader m_Parent;

                internal ReaderStream(Stream stream, Reader parent) : base(stream)
                {
                    m_Parent = parent;
                }

                /// <summary>
                /// m_Parent is cleared before parent.Dispose runs. Reader.Dispose sees the cleared
                /// link and does not dispose this stream again, which stops the two from calling
                /// each other in a loop.
                /// </summary>
                public override void Close()
                {
                    base.Close();
                    if (m_Parent != null)
                    {
                        Reader parent = m_Parent;
                        m_Parent = null;
                        parent.Dispose();                        
                    }
                }
            }

            /// <summary>
            /// Opens the file for the protocol of the settings
            /// </summary>
            /// <param name="strFilePath">the file path</param>
            /// <returns>Read-Only Stream</returns>
            protected abstract Stream _Execute(string strFilePath);

            /// <summary>
            /// Opens the stream only on the first call and returns the same one afterwards. Only
            /// _Execute and the optional profile load run under impersonation; the type resolution
            /// after it does not. It then fills in whatever metadata _Execute left unset.
            /// </summary>
            internal virtual ReaderStream GetStream(string strFilePath)
            {
                if (m_Stream == null)
                {                    
                    using (Impersonate impersonate = new Impersonate(m_Settings.ImpersonationCredentials))
                    {
                        if (_LoadImpersonatedProfile)
                        {
                            impersonate.LoadProfile();
                        }
                        m_Stream = new ReaderStream(_Execute(strFilePath), this);
                    }

                    // If the reader set no type, the file extension is tried first.
                    // Ext2ContentType falls back to application/octet-stream rather than an empty
                    // string, so the byte-signature check runs only when there is no file name.
                    if (m_ContentType.IsNullOrEmpty())
                    {
                        // let's try to resolve the content type by extension
                        if (!m_FileName.IsNullOrEmpty())
                        {
                            m_ContentType = Ext2ContentType(System.IO.Path.GetExtension(m_FileName));
                        }


                        // if still not defined, then let's analyze/compare the
                        // first header bytes
                        if (m_ContentType.IsNullOrEmpty() &&
                            m_Stream.CanSeek)
                        {
                            // Needs a seekable stream so the header bytes can be inspected before
                            // the caller reads the content.
                            byte[] headerBytes = m_Stream.ReadStream(true, true);
                            m_ContentType = Bytes2ContentType(headerBytes);

                        }
                    }
                    else
                    {
                        // If the type is known, the file name is given that type's default
                        // extension when it lacks it. Example: "download" with image/png and a
                        // default extension of png becomes "download.png".
                        string ext = ContentType2Ext(m_ContentType);
                        string curext = System.IO.Path.GetExtension(m_FileName);
                        if (!ext.IsNullOrEmpty() && "." + ext != curext)
                        {
                            m_FileName += "." + ext;
                        }
                    }

                }
                return m_Stream;
            }

            /// <summary>
            /// Subclasses return true when the access needs the impersonated user's profile. Only
            /// FTPReader does, and only when staging to the system temp path.
            /// </summary>
            protected virtual bool _LoadImpersonatedProfile
            {
                get { return false; }
            }


            public AccessProtocol Protocol
            {
                get
                {
                    if(m_Settings != null)
                    {
                        return m_Settings.Protocol;
                    }
                    return AccessProtocol.Undefined;
                }
            }

            /// <summary>
            /// Closes the Retrieved Stream if no other 
            /// references were issued. If there are other pending
            /// references to the Read-Only Stream, 
            /// then it's up to the callers to finalize their work with
            /// the stream
            /// </summary>
            public virtual void Dispose()
            {
                if (m_Stream != null)
                {
                    ReaderStream stream = m_Stream;
                    m_Stream = null;
                    if (stream.m_Parent != null)
                    {
                        stream.Dispose();
                    }
                }

                GC.SuppressFinalize(this);
            }
        }

        internal class STREAMReader : Reader
        {
            internal STREAMReader(Settings settings) : base(settings) { }

            protected override Stream _Execute(string strFilePath)
            {
                STREAMSettings.StreamProvider provider =
                    (m_Settings as STREAMSettings).Provider;

                m_FileName = strFilePath;

                var response = provider.Invoke(strFilePath);
                m_ContentType = response.ContentType;

                // A provider may leave the type empty. It is then set to the generic binary type,
                // which also means the base GetStream may append that type's default extension to
                // the token.
                if (m_ContentType.IsNullOrEmpty())
                {
                    m_ContentType = "application/octet-stream";
                }

                m_ContentLength = response.ContentLength;
                return response.Stream;
            }

        }

        /// <summary>
        /// Decodes inline data: content in memory. It bypasses the base GetStream, so there is no
        /// impersonation, no file name and no content-type resolution.
        /// </summary>
        internal class Base64Reader : Reader
        {
            internal Base64Reader(Settings settings) : base(settings) { }

            /// <summary>
            /// This method is hijacked to directly read the content
            /// out of the Uri path
            /// ex:
            /// data:image/png;base64,2388abcefd...ejd
            /// </summary>
            /// <param name="strFilePath"></param>
            /// <returns></returns>
            internal override ReaderStream GetStream(string strFilePath)
            {
                // Malformed input gives null instead of an exception: a missing ';' before the
                // data, or a missing ',' after it.
                if (strFilePath.IsNullOrEmpty())
                {
                    return null;
                }

                if (m_Stream == null)
                {
                    int cntIndex = strFilePath.IndexOf(";");

                    if (cntIndex == -1)
                    {
                        return null;
                    }

                    // The text before the first ';' is taken as the type. For
                    // "image/png;base64,<data>" that is "image/png", and everything after the
                    // following ',' is decoded.
                    m_ContentType = strFilePath.Left(cntIndex);

                    string data = strFilePath.Substring(cntIndex + 1);
                    int dataIndex = data.IndexOf(",");

                    if (dataIndex == -1)
                    {
                        return null;
                    }

                    byte[] base64Bytes =
                        Base64.StringToBuffer(data.Substring(dataIndex + 1));

                    m_ContentLength = base64Bytes.Length;
                    m_Stream = new ReaderStream(
                    BinaryIO.BuildStream(base64Bytes), this);
                }

                return m_Stream;
            }

            protected override Stream _Execute(string strFilePath)
            {
                throw new NotSupportedException();
            }

        }

        /// <summary>
        /// Serves mail attachments from EmailSettings.Attachments by content id. Like Base64Reader
        /// it bypasses the base GetStream, so it does no impersonation or type resolution and
        /// leaves the file name unset.
        /// </summary>
        internal class EmailReader : Reader
        {
            internal EmailReader(Settings settings) : base(settings) { }

            internal override ReaderStream GetStream(string strFilePath)
            {
                if (strFilePath.IsNullOrEmpty())
                {
                    return null;
                }

                EmailSettings settings = 
                    m_Settings as EmailSettings;

                if (settings.Attachments == null)
                {
                    return null;
                }

                if (m_Stream == null)
                {
                    EmailSettings.Attachment att = null;

                    // An unknown key leaves m_Stream null, so the caller gets null instead of an
                    // exception.
                    if (settings.Attachments.TryGetValue(
                        strFilePath, out att))
                    {
                        m_ContentType = att.ContentType;
                        m_Stream = new ReaderStream(
                            BinaryIO.BuildStream(att.Data), this);
                        m_ContentLength = att.Data.Length;
                    }
                }

                return m_Stream;
            }

            protected override Stream _Execute(string strFilePath)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Opens a resource embedded in an assembly. Two parts name a type or assembly and a
        /// resource name. Three parts name an assembly file, a resource-manager base name and an
        /// entry inside it, which may be a string, bytes, a stream or an image.
        /// </summary>
        internal class ASMReader : Reader
        {
            internal ASMReader(Settings settings) : base(settings) { }

            protected override Stream _Execute(string strFilePath)
            {
                string[] aryParts =
                    strFilePath.Split(",;|");

                // sanuity checks first...
                bool bValid = true;

                // Only two or three non-empty parts are accepted. Any other shape throws before an
                // assembly is loaded.
                if (aryParts.Length < 2 || aryParts.Length > 3)
                {
                    bValid = false;
                }
                else if (aryParts.Length == 2)
                {
                    if (aryParts[0].IsNullOrEmpty() ||
                    aryParts[1].IsNullOrEmpty())
                    {
                        bValid = false;
                    }
                }
                else if (aryParts.Length == 3)
                {
                    if (aryParts[0].IsNullOrEmpty() ||
                    aryParts[1].IsNullOrEmpty() ||
                        aryParts[2].IsNullOrEmpty())
                    {
                        bValid = false;
                    }
                }


                if (!bValid)
                {
                    throw new InvalidOperationException(
                        "Invalid reference to the embedded resource."
                        );
                }


                Stream res = null;
                // first determine the type to resolve the inner resource name

                string strAssembly = aryParts[0];
                string strRes = aryParts[1];


                // The resource name stands in as the file name, so its extension gives the initial
                // content type. In the three-part form it is replaced by the entry name below.
                m_FileName = strRes;

                if (m_ContentType.IsNullOrEmpty())
                {
                    string strExt = System.IO.Path.GetExtension(m_FileName);
                    m_ContentType = Ext2ContentType(strExt);
                }

                // Set when Bytes2ContentType has already examined the entry's bytes, so the check
                // at the end does not read the stream a second time.
                bool hasByte = false;

                if (aryParts.Length == 2)
                {
                    Type type = null;
                    // Load and lookup errors are swallowed, leaving res null. They surface as the
                    // InvalidOperationException at the end of the method.
                    try
                    {
                        // If the first part resolves to a type, the resource is found relative to
                        // that type. Otherwise the first part is used as an assembly name.
                        type = AssemblyAssistant.ResolveType(strAssembly);

                        // if no inner resource provided...
                        if (type != null)
                        {
                            res = ResourceStream.ReadResourceStream(
                                type, strRes
                                );
                        }
                        else
                        {
                            res = ResourceStream.ReadResourceStream(
                                strAssembly, strRes);
                        }
                    }
                    catch { }
                }
                else // ex: "Lib.Keep.dll,Lib.Properties.Resources,outsmrtkeep.png";
                {
                    string strAssName = aryParts[2];
                    m_FileName = strAssName;

                    if (m_ContentType.IsNullOrEmpty())
                    {
                        string strExt = System.IO.Path.GetExtension(m_FileName);
                        m_ContentType = Ext2ContentType(strExt);

                    }


                    try
                    {
                        // The first part is loaded as an assembly file path. The second part is
                        // the base name for the ResourceManager, and the third is the entry name.
                        Assembly ass = Assembly.LoadFrom(strAssembly);
                        ResourceManager rm = new ResourceManager(strRes, ass);

                        try
                        {
                            object oRes = rm.GetObject(strAssName);
                            if (oRes != null)
                            {
                                Type t = oRes.GetType();
                                string strType = t.FullName;
                                if (oRes is string)
                                {
                                    // String entries are turned into bytes so they can be served
                                    // and sniffed like binary entries.
                                    byte[] binData = TextIO.BytesFromString(oRes as string);
                                    res = BinaryIO.BuildStream(binData);

                                    if (m_ContentType.IsNullOrEmpty())
                                    {
                                        m_ContentType = Bytes2ContentType(binData);
                                        hasByte = true;
                                    }
                                }
                                else if (oRes is byte[])
                                {
                                    byte[] binData = (byte[])oRes;
                                    res = BinaryIO.BuildStream(binData, true, 0, -1);
                                    if (m_ContentType.IsNullOrEmpty())
                                    {
                                        m_ContentType = Bytes2ContentType(binData);
                                        hasByte = true;
                                    }
                                }
                                else if (oRes is Stream)
                                {
                                    res = oRes as Stream;
                                }
                                else if (strType.Contains("Drawing"))
                                {
                                    if (strType.Contains("Bitmap") || strType.Contains("Image"))
                                    {
                                        MethodInfo[] methods = t.GetMethods(
                                            BindingFlags.Instance | BindingFlags.Public);

                                        MethodInfo saveMethod = null;

                                        foreach (MethodInfo m in methods)
                                        {
                                            if (m.Name != "Save")
                                            {
                                                continue;
                                            }

                                            var pars = m.GetParameters();

                                            if (pars.Length == 2 &&
                                                pars[0].ParameterType.Equals(typeof(Stream))
                                                &&
                                                pars[1].Name == "format")
                                            {
                                                saveMethod = m;
                                                break;
                                            }
                                        }

                                        if (saveMethod != null)
                                        {
                                            Type imgType =
                                                saveMethod.GetParameters()[1].ParameterType;
                                            object imgFormat = null;

                                            // JPEG is preferred. PNG is used only when the format
                                            // type has no static Jpeg property. The content type
                                            // is overwritten to match whichever format is used.
                                            PropertyInfo propFormat =
                                                imgType.GetProperty("Jpeg", BindingFlags.Public | BindingFlags.Static);
                                            if (propFormat != null)
                                            {
                                                imgFormat = propFormat.GetValue(null, null);
                                                m_ContentType = "image/jpeg";
                                            }

                                            if (imgFormat == null)
                                            {
                                                propFormat =
                                                    imgType.GetProperty("Png", BindingFlags.Public | BindingFlags.Static);

                                                if (propFormat != null)
                                                {
                                                    imgFormat = propFormat.GetValue(null, null);
                                                    m_ContentType = "image/png";
                                                }
                                            }


                                            if (imgFormat != null)
                                            {
                                                MemoryStream mem = new MemoryStream();
                                                saveMethod.Invoke(oRes, new object[] { mem, imgFormat });
                                                // Rewinds so the caller reads the saved image from
                                                // its first byte.
                                                mem.Position = 0;
                                                res = mem;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {

                        }

                        // Used as a fallback when GetObject failed or gave a type not handled
                        // above.
                        if (res == null)
                        {
                            try
                            {
                                res = rm.GetStream(strAssName);
                            }
                            catch { }
                        }
                    }
                    catch { }

                }

                if (res != null)
                {
                    // Reads Length directly, which assumes the resolved stream supports it.
                    m_ContentLength = res.Length;

                    if (m_ContentType.IsNullOrEmpty() && !hasByte && res.CanSeek)
                    {
                        byte[] headerBytes = res.ReadStream(true, true);
                        m_ContentType = Bytes2ContentType(headerBytes);

                    }

                    if (m_ContentType.IsNullOrEmpty())
                    {
                        m_ContentType = "application/octet-stream";
                    }

                    return res;
                }

                throw new InvalidOperationException(
                    "Invalid reference to the embedded resource."
                    );
            }

        }

        /// <summary>
        /// Reads a local or share file. Under the settings' impersonation, the file must exist to
        /// the current identity.
        /// </summary>
        internal class UNCReader : Reader
        {
            internal UNCReader(Settings settings) : base(settings) { }

            protected override Stream _Execute(string strFilePath)
            {
                if (!File.Exists(strFilePath))
                {
                    throw new IOException(
                     "File not found");
                }

                m_FileName = System.IO.Path.GetFileName(strFilePath);
                // Opened read-only with FileShare.Read, so other readers can open the file at the
                // same time but writers are blocked until the stream is closed.
                Stream strm =
                    new FileStream(
                    strFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read
                    );

                m_ContentLength = strm.Length;

                return strm;
            }
        }

        /// <summary>
        /// Downloads the remote file into a temp folder and serves that local copy. The copy is
        /// deleted when the stream is closed.
        /// </summary>
        internal class FTPReader : Reader
        {
            internal FTPReader(Settings settings) : base(settings) { }

            protected override Stream _Execute(string strFilePath)
            {
                FTPSettings ftps = m_Settings as FTPSettings;

                string strTmpFolder = ftps.TempFolder;
                if (strTmpFolder.IsNullOrEmpty())
                {
                    strTmpFolder = System.IO.Path.GetTempPath();
                }

                int fIndex = strFilePath.LastIndexOf('/');
                string strFile = strFilePath.SafeSubstring(fIndex + 1);
                string strFolder = strFilePath.SafeSubstring(0, fIndex);

                string strTmpPath = System.IO.Path.Combine(strTmpFolder, strFile);

                m_FileName = strFile;

                // Without credentials an empty user and password are passed.
                FtpClient fc = new FtpClient(
                    new Uri(strFolder),
                    ftps.ConnectionCredentials == null ? "" :
                    ftps.ConnectionCredentials.DomainUser,
                    ftps.ConnectionCredentials == null ? "" :
                    ftps.ConnectionCredentials.Password
                    );

                fc.DownloadFile(strTmpPath, strFile);

                // Waits until the downloaded file can be opened before reading it.
                FileUtils
                .WaitFileAvailable(strTmpPath);

                Stream strm =
                    new FTPFileStream(
                    new FileStream(
                    strTmpPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read),
                    strTmpPath
                );

                m_ContentLength = strm.Length;

                return strm;
            }

            /// <summary>
            /// Loads the impersonated user's profile only when no TempFolder is configured and the
            /// system temp path is used.
            /// </summary>
            protected override bool _LoadImpersonatedProfile
            {
                get
                {
                    return  
                    (m_Settings as FTPSettings).TempFolder.IsNullOrEmpty();
                }
            }

            /// <summary>
            /// removes the local temporary file during close
            /// </summary>
            private class FTPFileStream : PassThroughStream
            {
                private string m_TmpFileName;

                public FTPFileStream(Stream stream, string strFileName) : base(stream)
                {
                    m_TmpFileName = strFileName;
                }


                /// <summary>
                /// Closes the inner file first, since an open handle would stop the delete, then
                /// deletes the temp copy once. Clearing the name makes a repeated Close skip the
                /// delete.
                /// </summary>
                public override void Close()
                {
                    base.Close();
                    if (m_TmpFileName != null)
                    {
                        File.Delete(m_TmpFileName);
                        m_TmpFileName = null;
                    }
                }
            }

        }

        /// <summary>
        /// Fetches content over HTTP. It uses the settings' connection or a connection of its own,
        /// and either requests the path itself or posts the resource name as a form field to
        /// BaseURI.
        /// </summary>
        internal class WebReader : Reader
        {
            internal WebReader(Settings settings) : base(settings) { }


            protected override Stream _Execute(string strFilePath)
            {
                WebSettings wsSettings = (WebSettings)m_Settings;

                // Query characters are replaced with '_' so the name can be used as a file name. A
                // URL ending in "get?id=5" gives "get_id_5" when that is what GetFileNameFromURL
                // returns.
                m_FileName = PathEx.GetFileNameFromURL(strFilePath);
                m_FileName = m_FileName.Replace('?', '_').Replace('&', '_').Replace('=', '_');

                HttpPost.Connection conn = null;
                bool bConnLocal = false;
                try
                {
                    if (wsSettings.Connection != null)
                    {
                        conn = wsSettings.Connection;
                    }
                    else
                    {
                        conn = new HttpPost.Connection();
                        bConnLocal = true;

                        if (wsSettings.RequestCredentials != null)
                        {
                            conn.SetCredentials(wsSettings.RequestCredentials);
                        }

                        if (wsSettings.RequestTimeout != 0)
                        {
                            conn.SetTimeout(wsSettings.RequestTimeout);
                        }
                    }

                    string method = wsSettings.RequestMethod;

                    // An explicit RequestMethod wins. Otherwise the method is POST when the name
                    // is sent as a form field, and GET when the URL itself names the resource.
                    if (method.IsNullOrEmpty())
                    {
                        if (wsSettings.PostToBaseURI)
                        {
                            method = "POST";
                        }
                        else
                        {
                            method = "GET";
                        }
                    }

                    string url = wsSettings.PostToBaseURI ?
                        wsSettings.BaseURI : strFilePath;

                    using (HttpPost.Request request =
                        conn.CreateRequest(url, method, null)
                        )
                    {
                        if (!wsSettings.PostToBaseURI)
                        {
                            // A configured body is sent only for direct requests. Its type
                            // defaults to "text/text" when none is configured.
                            if (!wsSettings.RequestContentData.IsNullOrEmpty())
                            {
                                string strContentType =
                                    wsSettings.RequestContentType;

                                if (strContentType.IsNullOrEmpty())
                                {
                                    strContentType = "text/text";
                                }

                                request.SetData(strContentType,
                                    wsSettings.RequestContentData);
                            }
                        }
                        else
                        {                            
                            // The form value is the path relative to BaseURI. The full path is
                            // used when it adds nothing, for example when the path equals BaseURI.
                            string strName = strFilePath;
                            string strAddition = wsSettings.PathAddition(strFilePath);
                            if(strAddition.IsNotEmpty())
                            {
                                strName = strAddition;
                            }

                            var dicForm = new Dictionary<string, List<string>>();
                            dicForm[wsSettings.FileNameFormKey] =
                                new List<string>() { strName };

                            request.SetFormData(dicForm);
                        }

                        // The response is disposed when this block exits, and a local connection
                        // is disposed in the finally block after that.
                        using (HttpPost.Response response = request.Send())
                        {
                            m_ContentLength = response.ContentLength;
                            m_ContentType = response.ContentType;

                            return response.GetResponseStream();
                        }
                    }
                }
                finally
                {
                    // Only connections created here are disposed. A connection supplied through
                    // the settings stays open for reuse.
                    if (bConnLocal && conn != null)
                    {
                        conn.Dispose();
                    }
                }
            }
        }


        #endregion


        #region Writers

        /// <summary>
        /// Base for protocol writers. PutStream runs the subclass's _Execute inside the settings'
        /// impersonation scope.
        /// </summary>
        internal abstract class Writer
        {
            protected Settings m_Settings;
            protected internal Reader.ReaderStream m_Stream;

            protected internal string m_ContentType;
            protected internal string m_FileName;
            protected internal long m_ContentLength;

            internal Writer(Settings settings)
            {
                m_Settings = settings;
                // As with Reader, this runs before any subclass constructor body.
                _Init();
            }

            protected virtual void _Init()
            {
                // ..place holder..
            }

            /// <summary>
            /// Writes the stream to the file path for the protocol of the settings
            /// </summary>
            /// <param name="fileStream">the content to write</param>
            /// <param name="strFilePath">the file path</param>
            protected abstract void _Execute(Stream fileStream, string strFilePath);

            internal void PutStream(Stream fileStream, string strFilePath)
            {
                using (Impersonate imp =
                    new Impersonate(m_Settings.ImpersonationCredentials))
                {                    
                    // The profile is loaded before _Execute, so it is loaded even for writers
                    // whose _Execute throws.
                    if (_LoadImpersonatedProfile)
                    {
                        imp.LoadProfile();
                    }

                    _Execute(fileStream, strFilePath);
                }
            }

            protected virtual bool _LoadImpersonatedProfile
            {
                get { return false; }
            }

            public AccessProtocol Protocol
            {
                get
                {
                    if (m_Settings != null)
                    {
                        return m_Settings.Protocol;
                    }
                    return AccessProtocol.Undefined;
                }
            }


            public virtual void Dispose()
            {
                GC.SuppressFinalize(this);
            }
        }


        /// <summary>
        /// Writes to a local or share path under impersonation.
        /// </summary>
        internal class UNCWriter : Writer
        {
            internal UNCWriter(Settings settings) : base(settings) { }


            protected override void _Execute(Stream fileStream, string strFilePath)
            {
                // FileMode.Create overwrites an existing file or creates a new one. FileShare.None
                // keeps other handles out until the copy finishes.
                using (FileStream fs =
                    new FileStream(
                    strFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None
                    ))
                {
                    fileStream.TransferEntireStream(fs);
                    fs.Flush();
                    fs.Close();

                }
            }
        }

        /// <summary>
        /// Uploads content to a web endpoint as a multipart POST. Extra form fields are parsed from
        /// RequestContentData, and the file part is named after the path relative to BaseURI.
        /// </summary>
        internal class WebWriter : Writer
        {
            internal WebWriter(Settings settings) : base(settings) { }

            protected override void _Execute(Stream fileStream, string strFilePath)
            {
                WebSettings wsSettings = (WebSettings)m_Settings;

                m_FileName = PathEx.GetFileNameFromURL(strFilePath);
                m_FileName = m_FileName.Replace('?', '_').Replace('&', '_').Replace('=', '_');

                HttpPost.Connection conn = null;
                bool bConnLocal = false;
                try
                {
                    if (wsSettings.Connection != null)
                    {
                        conn = wsSettings.Connection;
                    }
                    else
                    {
                        conn = new HttpPost.Connection();
                        bConnLocal = true;

                        if (wsSettings.RequestCredentials != null)
                        {
                            conn.SetCredentials(wsSettings.RequestCredentials);
                        }
                    }

                    // The method is always POST; RequestMethod is not used for uploads.
                    string method = "POST";

                    string url = wsSettings.PostToBaseURI ?
                        wsSettings.BaseURI : strFilePath;

                    using (HttpPost.Request request =
                        conn.CreateRequest(url, method, null)
                        )
                    {
                        var formData = new Dictionary<string, List<string>>();
                        if (!wsSettings.RequestContentData.IsNullOrEmpty())
                        {
                            // Parsed into a dictionary of names to lists of values, so a field may
                            // repeat. An empty setting sends no extra fields.
                            formData = new NameValueCollectionAssistant
                                (wsSettings.RequestContentData)
                                .AsMultiValueDictionary;
                        }

                        string strName = strFilePath;
                        string strAddition = wsSettings.PathAddition(strFilePath);
                        if (strAddition.IsNotEmpty())
                        {
                            strName = strAddition;
                        }

                        string strKey = wsSettings.FileNameFormKey;
                        string strMimePath = strName;
                        string strContentType = wsSettings.RequestContentType;
                        // Without a configured type, the type comes from the file extension. An
                        // unknown extension gives application/octet-stream.
                        if (strContentType.IsNullOrEmpty())
                        {                            
                            strContentType = Ext2ContentType(System.IO.Path.GetExtension(strMimePath));
                        }

                        request.SetMultiPartData(formData, strKey, strMimePath,
                            strContentType, fileStream);

                        request.Send();
                        return;
                    }
                }
                finally
                {
                    if (bConnLocal && conn != null)
                    {
                        conn.Dispose();
                    }
                }

            }


        }

        /// <summary>
        /// FTP uploads are not supported. Because the profile check runs first in PutStream, a
        /// profile may still be loaded before this writer throws.
        /// </summary>
        internal class FTPWriter : Writer
        {
            internal FTPWriter(Settings settings) : base(settings) { }

            protected override void _Execute(Stream fileStream, string strFilePath)
            {
                throw new NotSupportedException();
            }

            protected override bool _LoadImpersonatedProfile
            {
                get
                {
                    return
                    (m_Settings as FTPSettings).TempFolder.IsNullOrEmpty();
                }
            }
        }


        #endregion
    }
}
