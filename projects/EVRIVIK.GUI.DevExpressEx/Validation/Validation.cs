/*
 * Wraps ValidationForm.Validate without a parent form, and also accepts a ValidationReport by
 * converting it to XML first.
 */
using System.Xml;
using EVRIVIK;
using EVRIVIK.Common;


namespace EVRIVIK.GUI.DevExpressEx.Validation {
	public class Validation {

		public static bool Validate(  XmlDocument xmlReport ) {
			return ValidationForm.Validate( xmlReport, null );
		}

        public static bool Validate( EVRIVIK.Validation.ValidationReport report ) {
            return Validate( report.ToXML() );
        }
	}
}
