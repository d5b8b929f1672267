/*
 * Extension methods that render a bool or a nullable bool in one of seven fixed spellings, plus a
 * dispatcher that picks the spelling from a BoolTransformation value or a format string. Each
 * nullable overload collapses null to false before it delegates to the plain bool version, so null
 * prints as the false text, for example "No" or "0".
 */
namespace EVRIVIK.Common
{
    public static class BoolExtenders
    {
        /// <summary>
        /// Each plain overload is a single conditional that returns fixed strings, with no culture
        /// lookup.
        /// </summary>
        public static string DisplayedAsBooleanTrueFalse(this bool BoolValue)
        {
            return BoolValue ? "True" : "False";
        }

        public static string DisplayedAsBooleanTrueFalse(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanTrueFalse();
        }

        public static string DisplayedAsBooleanKeyword(this bool BoolValue)
        {
            return BoolValue ? "true" : "false";
        }

        public static string DisplayedAsBooleanKeyword(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanKeyword();
        }

        public static string DisplayedAsBooleanTF(this bool BoolValue)
        {
            return BoolValue ? "T" : "F";
        }

        public static string DisplayedAsBooleanTF(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanTF();
        }

        public static string DisplayedAsBooleanYesNo(this bool BoolValue)
        {
            return BoolValue ? "Yes" : "No";
        }

        public static string DisplayedAsBooleanYesNo(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanYesNo();
        }

        public static string DisplayedAsBooleanYN(this bool BoolValue)
        {
            return BoolValue ? "Y" : "N";
        }

        public static string DisplayedAsBooleanYN(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanYN();
        }

        public static string DisplayedAsBoolean10(this bool BoolValue)
        {
            return BoolValue ? "1" : "0";
        }

        public static string DisplayedAsBoolean10(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBoolean10();
        }

        public static string DisplayedAsBooleanOnOff(this bool BoolValue)
        {
            return BoolValue ? "On" : "Off";
        }

        public static string DisplayedAsBooleanOnOff(this bool? BoolValue)
        {
            bool value = (BoolValue != null && BoolValue.Value);
            return value.DisplayedAsBooleanOnOff();
        }

        /// <summary>
        /// Undefined and YN share the value 78, so they are the same enum value: a switch on
        /// Undefined takes the YN case and prints Y or N rather than reaching the keyword fallback.
        /// </summary>
        [EVRIVIK.Reflection.EnumElement.DefaultValue(BoolTransformation.Undefined)]
        public enum BoolTransformation
        {
            Undefined = 78, //N
            TrueFalse = 84, //T
            Keyword = 75, //K
            TF = 70, //F
            YesNo = 89, //Y
            YN = 78, //N
            OnOff = 79, //O
            As10 = 48, //0
        }

        /// <summary>
        /// A null or empty format gives the keyword form. Any other string goes through ToEnum and
        /// then to the enum overload, so the conversion rules of ToEnum decide which spelling a
        /// format string selects.
        /// </summary>
        public static string DisplayUsingBooleanFormat(this bool input, string format)
        {
            if (format.IsNullOrEmpty()) return input.DisplayedAsBooleanKeyword();
            return input.DisplayUsingBooleanFormat(format.ToEnum<BoolTransformation>());
        }

        /// <summary>
        /// A value with no case, such as an integer cast to BoolTransformation outside the listed
        /// members, falls back to "true"/"false".
        /// </summary>
        public static string DisplayUsingBooleanFormat(this bool input, BoolTransformation transformation)
        {
            switch (transformation)
            {
                case BoolTransformation.TrueFalse: return input.DisplayedAsBooleanTrueFalse();
                case BoolTransformation.Keyword: return input.DisplayedAsBooleanKeyword();
                case BoolTransformation.TF: return input.DisplayedAsBooleanTF();
                case BoolTransformation.YesNo: return input.DisplayedAsBooleanYesNo();
                case BoolTransformation.YN: return input.DisplayedAsBooleanYN();
                case BoolTransformation.OnOff: return input.DisplayedAsBooleanOnOff();
                case BoolTransformation.As10: return input.DisplayedAsBoolean10();
            }
            return input.DisplayedAsBooleanKeyword();
        }


    }
}
