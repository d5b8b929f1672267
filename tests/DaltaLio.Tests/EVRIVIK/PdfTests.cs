using System.IO;
using EVRIVIK.IO.PDF;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class PdfTests
    {
        // Two documents made by Create are combined into one that holds all their pages.
        [Fact]
        public void Created_documents_combine_into_one_with_all_their_pages()
        {
            Stream twoPages = PDFAssistant.Create(null, (doc, reader, writer) =>
            {
                doc.Add(new Paragraph("one"));
                doc.NewPage();
                doc.Add(new Paragraph("two"));
            });
            Stream onePage = PDFAssistant.Create(null, (doc, reader, writer) => doc.Add(new Paragraph("three")));
            Stream[] sources = { twoPages, onePage };

            Stream combined = PDFAssistant.Combine(3, i => i < 2 ? new PDFAssistant.ReaderSource { Stream = sources[i] } : null);

            var read = new PdfReader(combined);
            Assert.Equal(3, read.NumberOfPages);
        }
    }
}
