using System.Runtime.CompilerServices;

using iTextSharp.text.pdf;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// PdfCopy.SetMergeFields and AddDocument of iText 5, over the iText 4.1.6 API of the
    /// iTextSharp.LGPLv2.Core package
    /// </summary>
    internal static class PdfCopyExtenders
    {
        private static readonly ConditionalWeakTable<PdfCopy, object> s_MergeFields = new ConditionalWeakTable<PdfCopy, object>();

        /// <summary>
        /// Keeps the form fields of the documents added after this call
        /// </summary>
        public static void SetMergeFields(this PdfCopy copy)
        {
            s_MergeFields.GetValue(copy, key => key);
        }

        /// <summary>
        /// Adds every page of the reader; with merged fields its form is copied too
        /// (iText 4.1.6 keeps one form: that of the last document which has one)
        /// </summary>
        public static void AddDocument(this PdfCopy copy, PdfReader reader)
        {
            for (int iPage = 1; iPage <= reader.NumberOfPages; iPage++)
                copy.AddPage(copy.GetImportedPage(reader, iPage));

            object merge;
            if (s_MergeFields.TryGetValue(copy, out merge))
                copy.CopyAcroForm(reader);
        }
    }
}
