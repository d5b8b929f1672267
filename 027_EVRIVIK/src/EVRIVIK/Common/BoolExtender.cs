/*
 * Extension methods that turn a bool into one of several fixed text pairs for display. Each is a
 * single conditional that picks the true or false spelling. None keeps state or calls another, and
 * the nullable Yes/No overload is the only one that accepts null.
 */
namespace EVRIVIK.Common
{
   public static class BoolExtender
    {
       /// <summary>
       ///  for displaying in UIs. For drawing XML use the ToString().
       /// </summary>
       public static string DisplayedAsBooleanTrueFalse(this bool BoolValue)
       {
           return BoolValue ? "True" : "False" ;
       }

       public static string DisplayedAsBooleanKeyword(this bool BoolValue)
       {
           return BoolValue ? "true" : "false";
       }

       public static string DisplayedAsBooleanTF(this bool BoolValue)
       {
           return BoolValue ? "T" : "F";
       }
       public static string DisplayedAsBooleanYesNo(this bool BoolValue)
       {
           return BoolValue ? "Yes" : "No";
       }
        /// <summary>
        /// A null value reads as "No", the same text as false, so the output cannot tell the two
        /// apart.
        /// </summary>
        public static string DisplayedAsBooleanYesNo(this bool? BoolValue) {
            return BoolValue == null ? "No" : (BoolValue.Value ? "Yes" : "No");
        }
       public static string DisplayedAsBooleanYN(this bool BoolValue)
       {
           return BoolValue ? "Y" : "N";
       }

       public static string DisplayedAsBoolean10(this bool BoolValue)
       {
           return BoolValue ? "1" : "0";
       }

       public static string DisplayedAsBooleanOnOff(this bool BoolValue)
       {
           return BoolValue ? "On" : "Off";
       }

       
    }
}
