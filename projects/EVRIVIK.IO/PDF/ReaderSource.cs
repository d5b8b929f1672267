using System;
using System.IO;

using iTextSharp.text.pdf;

using EVRIVIK.Common;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// Definition of a reader source
    /// </summary>
    public static partial class PDFAssistant
    {                                                               // Stream may be NULL, Path has a priority
        /// <summary>
        /// Path takes priority over Stream; the reader is created lazily, once, and cached until
        /// Dispose.
        /// </summary>
        public class ReaderSource : IDisposable
        {
            private PdfReader           m_Reader = null;

            public string               Path { get; set; }              // No stream is needed - the stream can come from Path
            public Stream               Stream { get; set; }            // Has to be seekable otherwise the reader has no use

            public bool                 MaintainFields { get; set; }    // Maintain or delete field names in Copy Operation;
                                                                        // Does not affect Combine allowing to keep the fields
            public bool                 OwnStream { get; set; }  = true;// By default the Stream is owned and when the reader resource is 
                                                                        // disposed the stream is disposed. If the stream is not owned (== false)
                                                                        // then the clone must be created to prevent a case when Combine is used
                                                                        // the case when a dispose is called incorrectly by a user. In essence,
                                                                        // once the reader source passed in ther user must not use the source passed
                                                                        // in.
            public bool                 IsValid
            {
                get
                {
                    // The source is valid when either a path or a stream is set.
                    return Path.IsNotEmpty() || Stream != null;
                }
            }

            public PdfReader            GetReader()
            {
                // An invalid source gives a null reader, which callers pass straight to iText.
                if (!IsValid) return null;

                if (m_Reader == null)
                {
                    if (Path.IsNotEmpty())
                    {
                        m_Reader = new PdfReader(Path);
                    }
                    else
                    {
                        // A stream that is not owned is cloned, so the reader never uses the
                        // caller's stream directly.
                        m_Reader = new PdfReader(OwnStream ? Stream : Stream.CloneStream());
                    }
                }
                return m_Reader;
            }

            public void                 Dispose()
            {
                // The reader is released first, then the stream only if it is owned; the reference
                // is cleared either way, so a second Dispose does nothing.
                if (m_Reader != null)
                {
                    m_Reader.Dispose();
                    m_Reader = null;
                }

                if (Stream != null)
                {
                    if (OwnStream)
                        Stream.Dispose();
                    Stream = null;
                }
            }
        }
    }
}
