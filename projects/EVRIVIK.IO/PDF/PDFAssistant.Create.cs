using System;
using System.IO;

using iTextSharp.text;
using iTextSharp.text.pdf;

using EVRIVIK.Common;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// PDF Factory class
    /// </summary>
    public static partial class PDFAssistant
    {
        /// <summary>
        /// Allows a code to generate a PDF with a support from iText.         <para />
        /// If a template or source of PDF(s) need to be defined it is          
        /// used to initialize a reader instance. Otherwise, a document type   <para />
        /// is used to initialize a document object and perhaps a writer.       
        /// </summary>                                                          <para />
        /// <param name="template">Optional, the template to work with</param>
        /// <param name="renderingCode">Lambda exposing iText objects</param>
        /// <returns>Stream with a locked position / seek = 0 /</returns>         
        public static Stream Create(ReaderSource template,
                                            Action<Document, PdfReader, PdfWriter> renderingCode)
        {
            Stream destStream = new MemoryStream();
            Create(destStream, template, renderingCode);
            destStream.Position = 0;
            return destStream;
        }

        /// <summary>
        /// Allows a code to generate a PDF with a support from iText.         <para />
        /// If a template or source of PDF(s) need to be defined it is          
        /// used to initialize a reader instance. Otherwise, a document type   <para />
        /// is used to initialize a document object and perhaps a writer.       
        /// </summary>                                                          <para />
        /// <param name="destStream">Document</param>
        /// <param name="template">Optional, the template to work with</param>
        /// <param name="renderingCode">External PDF rendering code</param>
        public static void Create(Stream destStream, ReaderSource template,
                                            Action<Document, PdfReader, PdfWriter> renderingCode)
        {
            // Without a template the reader stays null, and the rendering code receives a null
            // reader.
            PdfReader reader = null;
            if (template != null)
            {
                reader = template.GetReader();
            }

            // With a template the page size comes from its first page; otherwise the default
            // document size is used.
            using (Document doc = reader == null ? new Document() : new Document(reader.GetPageSize(1)))
            using (PdfWriter writer = template != null ? new PdfCopy(doc, destStream) :
                                                         PdfWriter.GetInstance(doc, destStream))
            {
                writer.SetPdfVersion(PdfWriter.PdfVersion15);
                writer.CompressionLevel = PdfStream.BEST_COMPRESSION;
                writer.CloseStream = false;
                doc.Open();

                // Only the copy path brings in the template pages, before the rendering code runs.
                if (writer is PdfCopy)
                {
                    PdfCopy copier = writer as PdfCopy;
                    if (template.MaintainFields)
                        copier.SetMergeFields();
                    copier.AddDocument(reader);
                }

                // The rendering code runs after the document is open and before the writer and
                // document close.
                renderingCode(doc, reader, writer);

                writer.Close();
                doc.Close();
            }
        }
    }
}
