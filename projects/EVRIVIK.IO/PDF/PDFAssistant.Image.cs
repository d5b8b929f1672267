using System.IO;

using iTextSharp.text;
using iTextSharp.text.pdf;

using EVRIVIK.Common;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// Image functionality split from the main modules
    /// </summary>
    public static partial class PDFAssistant
    {
        /// <summary>                                                               <para /> 
        /// Converts an image to a PDF file                                         <para />
        /// </summary>                                                              <para />
        /// <param name="srcImage">Source of the image</param>
        /// <param name="documentWidth">Width of document in inches</param>
        /// <param name="documentHeight">Height of document in inches</param>
        /// <param name="borderX">Border width both left and right in inches</param>
        /// <param name="borderY">Border width both top and bottom in inches</param>
        /// <param name="scaleImage">Scaling of the image</param>
        /// <returns>PDF stream</returns>
        public static System.IO.Stream Image2PDF(this Stream srcImage,
                                                    float documentWidth = -1, float documentHeight = -1,
                                                        float borderX = -1, float borderY = -1, bool scaleImage = false)
        {
            return Image2PDF(srcImage.ReadStream(),
                                        documentWidth, documentHeight, borderX, borderY, scaleImage);
        }

        /// <summary>                                                               <para />
        /// Converts an image to a PDF file                                         <para />
        /// </summary>                                                              <para />
        /// <param name="srcImage">Source image imager</param>
        /// <param name="documentWidth">Width of document in inches</param>
        /// <param name="documentHeight">Height of document in inches</param>
        /// <param name="borderX">Border width both left and right in inches</param>
        /// <param name="borderY">Border width both top and bottom in inches</param>
        /// <param name="scaleImage">Scaling of the image</param>
        /// <returns>PDF stream</returns>
        public static System.IO.Stream Image2PDF(this byte[] srcImage,
                                                    float documentWidth = -1, float documentHeight = -1,
                                                        float borderX = -1, float borderY = -1, bool scaleImage = false)
        {
            // Borders default to a quarter inch, that is 0.25 × 72 = 18 points per side.
            float BorderDefault = 0.25f;
            float fPointsPerInch = 72f;

            float top = 0f;
            float bottom = 0f;
            float left = 0f;
            float right = 0f;

            // Only the exact value -1 selects the default; any other value, including 0, is used
            // as given.
            if (borderX == -1)
            {
                left = (BorderDefault * fPointsPerInch);
                right = (BorderDefault * fPointsPerInch);
            }
            else
            {
                left = (borderX * fPointsPerInch);
                right = (borderX * fPointsPerInch);
            }

            if (borderY == -1)
            {
                top = (BorderDefault * fPointsPerInch);
                bottom = (BorderDefault * fPointsPerInch);
            }
            else
            {
                top = (borderY * fPointsPerInch);
                bottom = (borderY * fPointsPerInch);
            }

            Rectangle size = PageSize.Letter;
            // A custom size needs both dimensions; if either is -1, letter size (612 × 792 points)
            // is used.
            if (documentWidth != -1 && documentHeight != -1)
                size = new Rectangle(documentWidth * fPointsPerInch, documentHeight * fPointsPerInch);

            Stream stmTarget = new MemoryStream();

            using (Document doc = new Document(size, left, right, top, bottom))
            using (PdfWriter writer = PdfWriter.GetInstance(doc, stmTarget))
            {
                writer.CloseStream = false;
                doc.Open();
                Image image = Image.GetInstance(srcImage);
                image.SetAbsolutePosition(left, top);
                // Space left inside the borders, for example 792 - 36 = 756 points high on letter
                // size with default borders.
                float imageHeight = size.Height - (bottom + top);
                float imageWidth = size.Width - (left + right);
                // The natural image size in points: 300 pixels at 150 DPI gives 2 inches, which is
                // 144 points.
                float heightInch = image.PlainHeight / (image.DpiY > 0 ? image.DpiY : fPointsPerInch) * fPointsPerInch;
                float widthInch = image.PlainWidth / (image.DpiX > 0 ? image.DpiX : fPointsPerInch) * fPointsPerInch;

                // When scaling applies, width and height are set on their own, so the aspect ratio
                // is not kept.
                if (scaleImage ||
                    widthInch > imageWidth ||                       // conversion from points to pixels
                                    heightInch > imageHeight)       // The image is larger or too small generate scaling
                {
                    image.ScaleAbsoluteHeight(imageHeight);
                    image.ScaleAbsoluteWidth(imageWidth);
                }

                doc.Add(image);
                doc.Close();
            }
            stmTarget.Flush();
            // The caller owns the rewound stream.
            stmTarget.Position = 0;
            return stmTarget;
        }
    }
}
