/*
 * Static entry point that hands an XML validation report to ValidationForm and returns whether the
 * user chose to go on.
 */
using System.Xml;

namespace EVRIVIK.DevExpressEx.Validation
{
    public class Validation
    {
        public static bool Validate(XmlDocument xmlReport)
        {
            return ValidationForm.Validate(xmlReport);
        }
    }
}
