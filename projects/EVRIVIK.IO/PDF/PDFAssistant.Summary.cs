namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// PDF Assistance based on the iText 5 Library
    /// </summary>
    public static partial class PDFAssistant
    {
    }
}
