/*
 * Supplies string-to-string transformations selected by Transformation value, and the factory that
 * hands them out. GetTransformation first checks the dictionary filled by RegisterTransformation,
 * then falls back to a built-in class, returning a pass-through for unknown values. The built-ins
 * cover trimming, line and case handling, RTF or HTML to text, replacing blank input with a
 * marker, turning the "~~~" marker into BLANK_KEYWORD, and reformatting an embedded GUID. The RTF
 * and HTML converters return their input unchanged on failure instead of throwing, which
 * ToPlainTextTransformation relies on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EVRIVIK.Reflection;
using EVRIVIK.Common;

namespace DaltaLio.DL.DataAccess
{
    /// <summary>
    /// Transformation factory.
    /// </summary>
    public class TransformationFactory
    {
        /// <summary>
        /// Marker text for a deliberately blanked target value; BlankWithBlankTransformation and
        /// BlankIfTildasTransformation produce it, and ColumnProperties.GetMatchingValue passes it
        /// through unmatched.
        /// </summary>
        public const string BLANK_KEYWORD = "$BLANK$";

        public ITransformation GetTransformation(Transformation transformation)
        {
            // A registered transformation takes precedence, and the same registered instance is
            // returned on every call; each built-in case creates a new object.
            if (m_SpecialTransformations.ContainsKey(transformation))
                return m_SpecialTransformations[transformation];

            switch (transformation)
            {
                case Transformation.NoTransformation:
                    return new NoTransformation();
                case Transformation.ToLowerCase:
                    return new ToLowerCaseTransformation();
                case Transformation.ToUpperCase:
                    return new ToUpperCaseTransformation();
                case Transformation.ToProperCase:
                    return new ToProperCaseTransformation();
                case Transformation.Trim:
                    return new TrimTransformation();
                case Transformation.SingleLine:
                    return new SingleLineTransformation();
                case Transformation.FirstLine:
                    return new FirstLineTransformation();
                case Transformation.SubstituteBlankWithPeriod:
                    return new BlankWithPeriodTransformation();
                case Transformation.SubstituteBlankWithTildas:
                    return new BlankWithTildasTransformation();
                case Transformation.BlankTargetIfTildas:
                    return new BlankIfTildasTransformation();
                case Transformation.BlankTargetIfBlankSource:
                    return new BlankWithBlankTransformation();
                case Transformation.RTF2Text:
                    return new RTF2TextTransformation();
                case Transformation.HTML2Text:
                    return new HTML2TextTransformation();
                case Transformation.ToPlainText:
                    return new ToPlainTextTransformation();
                case Transformation.SAPCleanup:
                    return new SAPCleanupTransformation();
                case Transformation.MSAccessCleanup:
                case Transformation.GUIDFormatD:
                    return new GUIDTransformerD();
                case Transformation.GUIDFormatB:
                    return new GUIDTransformerB();
                case Transformation.GUIDFormatN:
                    return new GUIDTransformerN();
                case Transformation.GUIDFormatP:
                    return new GUIDTransformerP();
                // Unknown enum values fall back to passing the text through unchanged.
                default:
                    return new NoTransformation();
            }
        }

        /// <summary>
        /// Filled only through RegisterTransformation; registering a value a second time replaces
        /// the earlier transformation.
        /// </summary>
        private Dictionary<Transformation, ITransformation> m_SpecialTransformations = new Dictionary<Transformation, ITransformation>();

        public void RegisterTransformation(Transformation transformation, string transformationName, ITransformation trf)
        {
            // Accepts values 21 through 40 only; for example, both 20 and 41 throw.
            if ((int)transformation <= 20 || (int)transformation >= 41)
                throw new ArgumentException("Only special transformations in reserved range can be registered.");
            EnumElement renTmp = transformation.ToEnumElement();
            // A null or empty name keeps the element's existing display name.
            if (!string.IsNullOrEmpty(transformationName))
                renTmp.DisplayName = transformationName;
            m_SpecialTransformations[transformation] = trf;
        }

        public string GetTransformationName(Transformation transformation)
        {
            return transformation.ToEnumElement().ToString();
        }

        public List<EnumElement> GetTransformations()
        {
            // Lists every Transformation value, but hides values from 20 to 41 inclusive unless a
            // transformation is registered for them.
            List<EnumElement> arrElements = EnumElement.ConstructList<Transformation>();
            List<EnumElement> arrAvaialble = new List<EnumElement>();
            foreach (EnumElement oEle in arrElements)
            {
                Transformation oTrf = (Transformation)oEle.Value;
                if ((int)oTrf >= 20 && (int)oTrf <= 41)
                {
                    if (m_SpecialTransformations.ContainsKey(oTrf))
                        arrAvaialble.Add(oEle);
                    continue;
                }
                arrAvaialble.Add(oEle);
            }
            return arrAvaialble;
        }
    }

    class NoTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            return inValue;
        }
    }
    class TrimTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            // Trim, ToUpper and ToLower are called directly on the input, so these transformations
            // expect non-null text.
            return inValue.Trim();
        }
    }
    class SingleLineTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            return inValue.MergeMultiLine();
        }
    }
    class FirstLineTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            // Takes the first line through the FirstLine extension and trims it.
            return inValue.FirstLine().Trim();
        }
    }
    class ToUpperCaseTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            return inValue.ToUpper();
        }
    }
    class ToLowerCaseTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            return inValue.ToLower();
        }
    }
    class ToProperCaseTransformation : ITransformation
    {
        public string Transform(string inValue)
        {
            return inValue.ToProper();
        }
    }
    class RTF2TextTransformation : ITransformation
    {
        #region ITransformation Members

        public string Transform(string inValue)
        {
            // Null or empty input returns at once; any failure below, including the invalid-format
            // event, lands in the catch and returns the input unchanged.
            if (inValue.IsNullOrEmpty()) return inValue;
            try
            {
                using (DevExpress.XtraRichEdit.RichEditDocumentServer rds = new DevExpress.XtraRichEdit.RichEditDocumentServer())
                {
                    // Turns the server's invalid-format notification into an exception, so
                    // malformed input reaches the catch and the original text is returned.
                    rds.InvalidFormatException += Rds_InvalidFormatException;
                    rds.RtfText = inValue;
                    // A missing document is handled the same way as a format error.
                    if (rds.Document == null)
                        throw new ApplicationException("Invalid RTF Input");
                    return rds.Text;
                }
            }
            catch
            {
                return inValue;
            }
        }

        #endregion

        private void Rds_InvalidFormatException(object sender, DevExpress.XtraRichEdit.RichEditInvalidFormatExceptionEventArgs e)
        {
            throw new ApplicationException("Invalid RTF Input", e.Exception);
        }
    }
    class HTML2TextTransformation : ITransformation
    {
        #region ITransformation Members

        public string Transform(string inValue)
        {
            if (inValue.IsNullOrEmpty()) return inValue;
            try
            {
                // Conversion errors are swallowed, and the input is returned unchanged.
                return EVRIVIK.Net.HTML.HtmlAgility.HTML2PlainText(inValue, true);
            }
            catch
            {
                return inValue;
            }
        }

        #endregion
    }
    class ToPlainTextTransformation : ITransformation
    {
        #region ITransformation Members

        public string Transform(string inValue)
        {
            if (inValue.IsNullOrEmpty()) return inValue;

            RTF2TextTransformation rt2t = new RTF2TextTransformation();
            HTML2TextTransformation h2t = new HTML2TextTransformation();
            // Tries RTF first; since RTF2TextTransformation returns its input unchanged on
            // failure, an unchanged result is taken to mean the text was not RTF, and HTML
            // conversion runs instead. For example, an HTML fragment fails as RTF, comes back
            // equal and goes to the HTML converter.
            string sRet = rt2t.Transform(inValue);
            if (sRet != inValue) return sRet;
            return h2t.Transform(inValue);
        }

        #endregion
    }
    class SAPCleanupTransformation : ITransformation
    {
        #region ITransformation Members

        public string Transform(string inValue)
        {
            if (inValue.IsNullOrEmpty()) return inValue;

            // Matches text made only of optional whitespace, one run of # characters and optional
            // whitespace; "  ### " and "   " become empty, while "# #" and "#A" are kept.
            string pattern = "\\A\\s*[#]*\\s*\\z";
            if (System.Text.RegularExpressions.Regex.IsMatch(inValue, pattern))
                return "";

            return inValue;
        }

        #endregion
    }
    abstract class BlankSourceTransformer : ITransformation
    {
        protected string m_Replacement = "";
        protected BlankSourceTransformer(string replacement)
        {
            this.m_Replacement = replacement;
        }
        /// <summary>
        /// Trim on null throws, so the input must be non-null; empty or whitespace-only text
        /// becomes the replacement, for example "   " becomes "." in BlankWithPeriodTransformation.
        /// </summary>
        public string Transform(string inValue)
        {
            if (inValue.Trim().IsNullOrEmpty())
                return m_Replacement;
            return inValue;
        }
    }
    class BlankWithPeriodTransformation : BlankSourceTransformer
    {
        public BlankWithPeriodTransformation():base(".")
        {
        }
    }
    class BlankWithTildasTransformation : BlankSourceTransformer
    {
        public BlankWithTildasTransformation() :
            base("~~~")
        {
        }
    }
    class BlankWithBlankTransformation : BlankSourceTransformer
    {
        public BlankWithBlankTransformation() :
            base(TransformationFactory.BLANK_KEYWORD)
        {
        }
    }
    class BlankIfTildasTransformation : ITransformation
    {
        #region ITransformation Members

        public string Transform(string inValue)
        {
            // Only the exact three-tilde marker written by BlankWithTildasTransformation becomes
            // BLANK_KEYWORD; any surrounding spaces prevent the match.
            if (inValue == "~~~") return TransformationFactory.BLANK_KEYWORD;
            return inValue;
        }

        #endregion
    }
    abstract class GUIDTransformer : ITransformation
    {
        private string m_Format;
        protected GUIDTransformer(string outputFormat)
        {
            m_Format = outputFormat;
        }
        #region ITransformation Members

        public string Transform(string inValue)
        {
            // Finds either 32 consecutive hex digits or the hyphenated 8-4-4-4-12 form; only the
            // first match is used, and the text around it is dropped.
            const string pattern = "[A-Fa-f0-9]{32}|[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}";
            if (inValue.IsNullOrEmpty()) return inValue;
            using (RegexAssistant ra = new RegexAssistant(pattern))
            {
                System.Text.RegularExpressions.MatchCollection mmc = ra.Matches(inValue);
                if (mmc != null && mmc.Count > 0)
                {
                    // Guid.ToString writes lowercase hex in the chosen layout, so
                    // "{0A1B2C3D-0000-1111-2222-333344445555}" with format N becomes
                    // "0a1b2c3d000011112222333344445555".
                    Guid gid = new Guid(mmc[0].Value);
                    return gid.ToString(m_Format);
                }
            }
            // Text without a recognisable GUID is returned unchanged.
            return inValue;
        }

        #endregion
    }
    /// <summary>
    /// The format letters give these layouts: N is 32 digits without hyphens, D is hyphenated, B is
    /// hyphenated in braces and P is hyphenated in parentheses.
    /// </summary>
    class GUIDTransformerN : GUIDTransformer
    {
        public GUIDTransformerN()
            : base("N")
        { }
    }
    class GUIDTransformerD : GUIDTransformer
    {
        public GUIDTransformerD()
            : base("D")
        { }
    }
    class GUIDTransformerB : GUIDTransformer
    {
        public GUIDTransformerB()
            : base("B")
        { }
    }
    class GUIDTransformerP : GUIDTransformer
    {
        public GUIDTransformerP()
            : base("P")
        { }
    }
}
