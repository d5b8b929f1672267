/*
 * Declares a key normalizer that maps one value to another, plus the enums naming the kinds of
 * merge run and key normalization.
 */
using System;

namespace DaltaLio.Engine.Merge
{
    #region Public Interface
    public interface INormalizeKey
    {
        object Normalize(object inValue);
    }
    #endregion

    public enum RunType { TrialRun, PreviewRun, PreviewTrialRun, FullRun }
    public enum NormalizationType { NoNormalization, String, Phone, Address, SSN, Account }
}
