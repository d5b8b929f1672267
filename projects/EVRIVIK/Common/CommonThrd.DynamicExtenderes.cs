/*
 * Merge lets a caller edit, in place, the NameValueCollection behind an assistant. It then calls
 * ResetCache and returns the same instance; a null assistant gives null.
 */
using System.Collections.Specialized;
using System;

namespace EVRIVIK.Common
{
    public static class ExtraExtenders
    {
        public static NameValueCollectionAssistant Merge(this NameValueCollectionAssistant nvca, Action<NameValueCollection> mergeAction)
        {
            if (nvca == null)
                return null;

            mergeAction((NameValueCollection)nvca);
            nvca.ResetCache();
            return nvca;
        }
    }
}
