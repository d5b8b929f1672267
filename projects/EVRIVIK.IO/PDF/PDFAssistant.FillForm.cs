using System;
using System.Collections.Generic;
using System.IO;

using iTextSharp.text.pdf;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;

namespace EVRIVIK.IO.PDF
{
    /// <summary>
    /// PDF Form Filling Functions
    /// </summary>
    public static partial class PDFAssistant
    {
        /// <summary>                                                                           <para />
        /// Creates a PDF document with filled form fields.                                    </param>
        /// </summary>                                                                          <para />
        /// <param name="template">Document that contains the form</param>                      
        /// <param name="flatten">True to flatten the document</param>                          <para />
        /// <param name="resolveField">Function responsible for field content resolution</param>        
        /// <returns>Resulting stream with a locked position / seek = 0 /</returns>             <para />
        public static Stream FillForm(ReaderSource template, bool flatten, Func<string, string> resolveField)
        {
            Stream destStream = new MemoryStream();
            FillForm(destStream, template, flatten, resolveField);
            destStream.Position = 0;
            return destStream;
        }

        /// <summary>
        /// Creates a PDF document with filled form fields.
        /// </summary>
        /// <param name="template">Document that contains the form</param>
        /// <param name="flatten">True to flatten the document</param>
        /// <param name="resolveField">Function responsible for field content resolution</param>
        /// <returns>Resulting stream with a locked position / seek = 0 /</returns>
        public static void FillForm(Stream destStream, ReaderSource template, bool flatten, Func<string, string> resolveField)
        {
            // The stamper writes the template reader's pages into the destination; the template
            // itself is not disposed here.
            using (PdfStamper stamper = new PdfStamper(template.GetReader(), destStream))
            {
                // Leaves the destination open when the stamper is disposed so the caller can
                // rewind it.
                stamper.Writer.CloseStream = false;
                AcroFields formFields = stamper.AcroFields;

                // Every field in the form is set, each from one call to the resolver, which
                // receives the full field name.
                foreach (KeyValuePair<string, AcroFields.Item> kvFormField in formFields.Fields)
                {   // No length management at this time
                    formFields.SetField(kvFormField.Key, resolveField(kvFormField.Key));
                }

                // Flatten the form so it can no longer be edited with Adobe.
                stamper.FormFlattening = flatten;
            }
        }

        /// <summary>                                                               <para />
        /// Core form resolver by getting the value by the field name               <para />
        /// Table column value can be overridden. Use the &XXXX format.             </summary>
        /// </summary>                                                              <para />
        /// <param name="dra">DataRowAssistant to get the value from</param>
        /// <param name="fldName">Field name</param>
        /// <param name="resolvedValue">Resolved value</param>
        /// <returns></returns>
        public static string FillField(DataRowAssistant dra, string fldName)
        {
            // Always returns a string: empty when no column matches.
            string resolvedValue = "";
            FillField(dra, fldName, out resolvedValue);
            return resolvedValue;
        }

        /// <summary>                                                               <para />
        /// Core form resolver by getting the value by the field name               <para />
        /// Table column value can be overridden. Use the &XXXX format.             </summary>
        /// </summary>                                                              <para />
        /// <param name="dra">DataRowAssistant to get the value from</param>
        /// <param name="fldName">Field name</param>
        /// <param name="resolvedValue">Resolved value</param>
        /// <returns></returns>
        public static bool FillField(DataRowAssistant dra, string fldName, out string resolvedValue)
        {
            resolvedValue = "";
            FillField(dra, fldName, null, out resolvedValue);
            // Always reports success, even when no column was found and the value stays empty.
            return true;
        }

        /// <summary>                                                               <para />
        /// Core form resolver by getting the value by the field name               <para />
        /// Table column value can be overridden. Use the &XXXX format.             </summary>
        /// </summary>                                                              <para />
        /// <param name="dra">DataRowAssistant to get the value from</param>
        /// <param name="fldName">Field name</param>
        /// <param name="resolvedValue">Resolved value</param>
        /// <returns></returns>
        public static bool FillField(DataRowAssistant dra, string fldName, System.Collections.Generic.Dictionary<string, string> mapping, out string resolvedValue)
        {
            resolvedValue = "";
            string proxyFldName = fldName;

            // replace form fieldname with dbfieldname:
            int iColHint = fldName.IndexOf("&");
            // Only a marker after the first character counts; a name such as "Name&2" looks up
            // "Name", while "&Name" is used whole.
            if (iColHint > 0)
                proxyFldName = proxyFldName.Substring(0, iColHint);

            // Apply a name translation from the user     //
            string colFldName = proxyFldName;
            // The mapping is applied to the name after the marker suffix is removed.
            if (mapping != null && mapping.ContainsKey(proxyFldName))
                colFldName = mapping[proxyFldName];

            // if data column exists, get its value
            if (dra.Row.Table.Columns.Contains(colFldName))
            {
                // The cast needs a string value in the column; other types make the cast throw.
                resolvedValue = (string)dra[colFldName];
                return true;
            }

            // Unknown columns leave the value empty and return false.
            return false;
        }
    }
}
