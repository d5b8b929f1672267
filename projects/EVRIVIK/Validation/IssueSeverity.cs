/*
 * Ranks validation issues from Error down to Information.
 */
namespace EVRIVIK.Validation
{
    public enum IssueSeverity
    {
        Error,
        Warning,
        Issue,
        Information
    }

}
