/*
 * Lists the formats a log file may take: text, HTML or XML.
 */
namespace EVRIVIK.Logging.Output {

    public enum LogFileType {
        Text,
        Html,
        Xml
    }
}
