/*
 * Declares the ITransformation contract for converting one string value into another, together
 * with the Transformation enum listing the selectable transformations. Each enum member carries a
 * DisplayName text describing it. The members between the BeginReserved and EndReserved markers
 * are numbered placeholder slots, and the two markers themselves are marked ExcludeField.
 */
using System;

using EVRIVIK.Common;
using static EVRIVIK.Reflection.EnumElement;

namespace DaltaLio.DL.DataAccess
{
    public interface ITransformation
    {
        string Transform(string inValue);
    }

    
    [UseDisplayName]
    public enum Transformation
    {
        [DisplayName("No Transformation")]
        NoTransformation,
        [DisplayName("Upper Case (ALL CAPS)")]
        ToUpperCase,
        [DisplayName("Lower Case (all lower case)")]
        ToLowerCase,
        [DisplayName("Proper Case (Initial Caps)")]
        ToProperCase,
        [DisplayName("Trim (removes leading and trailing spaces)")]
        Trim,
        [DisplayName("Merges a multi-line text to a single line (removes CR/LF characters)")]
        SingleLine,

        [DisplayName("Truncates a multi-line text to the first line")]
        FirstLine,

        [DisplayName("Substitute a . for an entire field that is blank")]
        SubstituteBlankWithPeriod,

        [DisplayName("Substitute a ~~~ for an entire field that is blank")]
        SubstituteBlankWithTildas,

        [DisplayName("Substitute a blank for a field that is ~~~")]
        BlankTargetIfTildas,


        [DisplayName("Substitute a blank for a field that is blank or a single space")]
        BlankTargetIfBlankSource,

        [DisplayName("Transform RTF to plain text")]
        RTF2Text,
        [DisplayName("Transform HTML to plain text")]
        HTML2Text,
        [DisplayName("Transform both RTF and HTML to plain text")]
        ToPlainText,

        [DisplayName("Substitute a blank for a field with only #'s as blank")]
        SAPCleanup,

        /// <summary>
        /// These four members match the .NET Guid.ToString format letters N, D, B and P, whose
        /// layouts their display names describe.
        /// </summary>
        [DisplayName("GUID displayed as 32 hex digits")]
        GUIDFormatN,

        [DisplayName("GUID displayed as 32 hex digits separated by hyphens")]
        GUIDFormatD,

        [DisplayName("GUID displayed as 32 hex digits separated by hyphens, enclosed in braces")]
        GUIDFormatB,

        [DisplayName("GUID displayed as 32 hex digits separated by hyphens, enclosed in parentheses")]
        GUIDFormatP,

        [DisplayName("Convert MS Access GUID literal to displayed as 32 hex digits separated by hyphens")]
        MSAccessCleanup,

        /// <summary>
        /// BeginReserved is 20 and EndReserved is 41, so Reserved1 through Reserved20 occupy 21
        /// through 40 between the two markers.
        /// </summary>
        [ExcludeField]
        BeginReserved,

        [DisplayName("Reserved 1")]
        Reserved1,
        [DisplayName("Reserved 2")]
        Reserved2,
        [DisplayName("Reserved 3")]
        Reserved3,
        [DisplayName("Reserved 4")]
        Reserved4,
        [DisplayName("Reserved 5")]
        Reserved5,
        [DisplayName("Reserved 6")]
        Reserved6,
        [DisplayName("Reserved 7")]
        Reserved7,
        [DisplayName("Reserved 8")]
        Reserved8,

        [DisplayName("Reserved 9")]
        Reserved9,

        [DisplayName("Reserved 10")]
        Reserved10,
        [DisplayName("Reserved 11")]
        Reserved11,
        [DisplayName("Reserved 12")]
        Reserved12,
        [DisplayName("Reserved 13")]
        Reserved13,
        [DisplayName("Reserved 14")]
        Reserved14,
        [DisplayName("Reserved 15")]
        Reserved15,
        [DisplayName("Reserved 16")]
        Reserved16,
        [DisplayName("Reserved 17")]
        Reserved17,
        [DisplayName("Reserved 18")]
        Reserved18,
        [DisplayName("Reserved 19")]
        Reserved19,

        [DisplayName("Reserved 20")]
        Reserved20,

        [ExcludeField]
        EndReserved,
    };
}
