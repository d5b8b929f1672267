/*
 * Lists the possible results of a run, including partial success.
 */
using System;

namespace EVRIVIK.Progress
{
    public enum RunResultType
    {
        Undefined,
        Success,
        Error,
        Canceled,
        PartialSuccessful
    }
}
