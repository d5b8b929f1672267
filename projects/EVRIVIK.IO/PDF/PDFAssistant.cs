using System;
using System.IO;
using System.Linq;

using iTextSharp.text;
using iTextSharp.text.pdf;

using EVRIVIK.Common;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// Combining of multiple sources into a PDF stream 
    /// </summary>
    public static partial class PDFAssistant
    {                                                       
        /// <summary>                                                                           <para/>         
        /// Combines iPDFSources supplied by a function into a single PDF return in a stream.   <para/>         
        /// Resources are disposed whether stream is also buyout are not.                       <para/>         
        /// </summary>                                                                          <para/>
        /// <param name="countOfSources">Count of sources coming from the delegate</param>
        /// <param name="obtainSource">Function to be called to get PDF sources</param>         
        /// <returns>Returns a stream with the ownership passed to a caller</returns>           <para/>         
        public static Stream Combine(int countOfSources, Func<int, ReaderSource> obtainSource)
        {
            // The caller owns the returned stream; it stays open because the copy is told not to
            // close its output.
            Stream destStream = new MemoryStream();
            Combine(destStream, countOfSources, obtainSource);
            destStream.Position = 0;
            return destStream;
        }

        /// <summary>                                                                           <para/>         
        /// Combines iPDFSources supplied by a function into a single PDF return in a stream.   <para/>         
        /// Resources are disposed whether stream is also buyout are not.                       <para/>         
        /// </summary>                                                                          <para/>
        /// <param name="countOfSources">Count of sources coming from the delegate</param>
        /// <param name="obtainSource">Function to be called to get PDF sources</param>         
        /// <returns>Returns a stream with the ownership passed to a caller</returns>
        public static void Combine(Stream destStream, int countOfSources, Func<int, ReaderSource> obtainSource)
        {
            // Disposal runs in reverse order: the copy, then the document, then the bucket, so
            // sources kept for field merging outlive the copy.
            using (DisposableBucket bucket = new DisposableBucket())
            using (Document doc = new Document())
            using (PdfCopy copy = new PdfCopy(doc, destStream))
            {
                copy.SetPdfVersion(PdfWriter.PdfVersion15);
                copy.CompressionLevel = PdfStream.BEST_COMPRESSION;
                // Keeps the destination stream open after the copy closes, so the caller can
                // rewind and read it.
                copy.CloseStream = false;
                doc.Open();

                bool fInitialized = false;
                for (int iSrc = 0; iSrc < countOfSources; iSrc++)
                {
                    // A null source is skipped and adds no pages; a count of zero gives a document
                    // with no added pages.
                    ReaderSource source = obtainSource(iSrc);
                    if (source != null)
                    {
                        // Sources that keep their fields must stay alive until the copy is closed,
                        // so they go into the bucket instead of being disposed in the loop.
                        if (source.MaintainFields)
                        {
                            if (!fInitialized)
                            {
                                // Field merging is switched on once, before the first document
                                // that keeps its fields is added.
                                copy.SetMergeFields();
                                fInitialized = true;
                            }
                            bucket.Using(source);                       // We need to keep the source valid while the copy is alive
                        }

                        PdfReader reader = source.GetReader();          // Reader is not disposed at this point
                        copy.AddDocument(reader);

                        // Once merging is on, this flag is true, so later sources without
                        // MaintainFields are also left undisposed here and are put in the bucket
                        // instead.
                        if (!fInitialized)                              // Because if not the source was not added ( was not disposed)
                            source.Dispose();                           // Not using bucket
                        else if (!source.MaintainFields)
                            bucket.Using(source);                       // Kept alive until the copy is closed
                    }
                }

                // The copy is closed before the document so the output is fully written while the
                // bucket still holds the sources.
                copy.Close();
                doc.Close();
            }
        }

        /// <summary>
        /// Copies a source PDF into a stream.                                              <para/>
        /// Resources are disposed whether stream is also buyout are not.                   <para/>  
        /// </summary>                                                                          
        /// <param name="source">Source of the PDF file</param>
        /// <returns>Returns a stream with the ownership passed to a caller</returns>
        public static Stream Copy(ReaderSource source)
        {
            // The single source is disposed by Combine unless it keeps its fields, in which case
            // the bucket disposes it.
            return Combine(1, (int iSrc) => { return source; });
        }

        /// <summary>
        /// Copies a source PDF into a stream.                                              <para/>
        /// Resources are disposed whether stream is also buyout are not.                   <para/>  
        /// </summary>                                                                          
        /// <param name="destStream">Destination stream</param>
        /// <param name="source">Source of the PDF file</param>
        public static void Copy(Stream destStream, ReaderSource source)
        {
            Combine(destStream, 1, (int iSrc) => { return source; });
        }
    }
}
