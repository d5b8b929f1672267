using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;


namespace EVRIVIK.GUI
{
    /// <summary>
    /// Makes preview streams from image streams. The image is only ever scaled down, then centred
    /// on an optional filled canvas.
    /// </summary>
    public class ImageServices
    {
        /// <summary>
        /// Settings for CreateImagePreview. A new instance has 72 DPI, filling on and a white fill
        /// colour.
        /// </summary>
        public class ImageConversionOptions
        {
            public bool Fill { get; set; }
            public Color FillColor { get; set; }
            public int TgtDpi { get; set; }
            public ImageConversionOptions()
            {
                this.TgtDpi = 72;
                this.Fill = true;
                this.FillColor = Color.White;
            }
        }

        /// <summary>
        /// Returns a new MemoryStream rewound to position 0, and the caller must dispose it. A
        /// target width or height of zero or less removes the limit on that axis and also turns
        /// filling off. contentType must match the MimeType of an installed codec exactly.
        /// </summary>
        public static Stream CreateImagePreview(Stream rawImageIn, int nTgtW, int nTgtH, string contentType, ImageConversionOptions options = null)
        {
            // use default options, if none were supplied
            options = options ?? new ImageConversionOptions();

            // open the input image
            using (Image inputImage = Image.FromStream(rawImageIn))
            {
                // calculate scaling factor
                double nScaleNum = nTgtW > 0 ? (double)inputImage.Width / nTgtW : 0;
                // Each factor is source size divided by target size. Setting a factor of 1 as the
                // floor means an image smaller than the target keeps its own size and is never
                // enlarged.
                double nScaleDenom = nTgtH > 0 ? (double)inputImage.Height / nTgtH : 0;
                if (nScaleNum < 1)
                {
                    nScaleNum = 1;
                }
                if (nScaleDenom < 1)
                {
                    nScaleDenom = 1;
                }
                // The larger factor wins, so both sides fit and the aspect ratio is kept. For
                // example, 800x600 into 200x200 gives factors 4 and 3, so the scale is 4 and the
                // result is 200x150.
                double nScale = Math.Max(nScaleNum, nScaleDenom);

                // calculate scaled image dimension
                int nScaledImageW = (int)(inputImage.Width / nScale);
                int nScaledImageH = (int)(inputImage.Height / nScale);

                // calculate destination image dimension
                int nDstW = nScaledImageW;
                int nDstH = nScaledImageH;
                bool fillCanvas = options.Fill;
                // The canvas takes the target size only when filling is requested and both targets
                // are positive. In every other case the output is exactly the scaled image.
                if (fillCanvas && nTgtW > 0 && nTgtH > 0)
                {
                    nDstW = nTgtW;
                    nDstH = nTgtH;
                }
                else
                {
                    fillCanvas = false;
                }

                // create the destination output image
                using (Bitmap outputImage = new Bitmap(nDstW, nDstH, (inputImage.PixelFormat & PixelFormat.Indexed) != 0 ? PixelFormat.Format32bppArgb : inputImage.PixelFormat))
                {
                    // create graphics to perform drawing
                    using (Graphics graphics = Graphics.FromImage(outputImage))
                    {
                        // fill the whole output image with a color, if requested
                        if (fillCanvas)
                        {
                            using (Brush brush = new SolidBrush(options.FillColor))
                            {
                                graphics.FillRectangle(brush, new Rectangle(0, 0, outputImage.Width, outputImage.Height));
                            }
                        }

                        // draw the input image on top of the filled  destination output image
                        Rectangle rcScaled = new Rectangle((outputImage.Width - nScaledImageW) / 2, (outputImage.Height - nScaledImageH) / 2, nScaledImageW, nScaledImageH);
                        // The output keeps the input's PixelFormat, except that indexed formats are
                        // drawn on a 32bpp ARGB canvas, since Graphics.FromImage throws for them.
                        graphics.DrawImage(inputImage, rcScaled);
                    }

                    // lookup image encoder
                    ImageCodecInfo encoder = null;
                    // The codec is looked up in the decoder list by MIME type. Its FormatID then
                    // selects the save format.
                    foreach (ImageCodecInfo info in ImageCodecInfo.GetImageDecoders())
                    {
                        if (info.MimeType == contentType)
                        {
                            encoder = info;
                            break;
                        }
                    }
                    if (encoder == null)
                    {
                        throw new NotSupportedException("Requested image format is not supported");
                    }

                    // set up output DPI
                    ImageFormat imageFormat = new ImageFormat(encoder.FormatID);
                    // Only the resolution metadata changes here. The pixel dimensions stay the
                    // same.
                    outputImage.SetResolution(options.TgtDpi, options.TgtDpi);

                    // write output data as a memory stream
                    MemoryStream rawImageOut = new MemoryStream();
                    outputImage.Save(rawImageOut, imageFormat);
                    // The stream is rewound so the caller can read from the start. The stream is
                    // created outside the using blocks, so it stays open after the bitmap is
                    // disposed.
                    rawImageOut.Seek(0, SeekOrigin.Begin);
                    return rawImageOut;
                }
            }
        }
    }
}
