/*
 * Declares read-only access to a validation report as text, plus validation and log XML documents.
 */
using System.Xml;
using SCTX = EVRIVIK.Instrumentation;
 
namespace DaltaLio.Engine.Logging
{
    public interface IValidateReport
    {
        string Report { get;}
        XmlDocument ValidateXML { get;}
        XmlDocument LogXML { get;}
    }
}
