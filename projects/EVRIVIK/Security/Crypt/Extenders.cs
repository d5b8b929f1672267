/*
 * Adds shortcuts for encryption and decryption requests on an EncryptionImplementation.
 * EncryptData and DecryptData prepare a request, let the caller's delegate configure it, execute
 * it at once and return it, so configuration must finish inside the delegate.
 */
using System;
using System.Collections.Generic;
using static EVRIVIK.Security.Crypt.EncryptionImplementation;

namespace EVRIVIK.Security.Crypt
{
    public static class Extenders
    {
        public static void Configure(this DataRequest request, List<Tuple<string, string>> columns)
        {
            var lstSrc = new List<string>();
            var lstDst = new List<string>();
            // Each tuple's first item goes into the source list and its second into the
            // destination list, in order, so the n-th entries pair up.
            columns.ForEach(t => { lstSrc.Add(t.Item1); lstDst.Add(t.Item2); });
            request.Configure(lstSrc, lstDst);
        }
        public static EncryptionImplementation.DataRequest EncryptData(this EncryptionImplementation impl, Action<DataRequest> configureDataRequest)
        {
            DataRequest req = impl.PrepareEncryptRequest();
            configureDataRequest.Invoke(req);
            req.Execute();
            return req;
        }
        public static EncryptionImplementation.DataRequest DecryptData(this EncryptionImplementation impl, Action<DataRequest> configureDataRequest)
        {
            DataRequest req = impl.PrepareDecryptRequest();
            configureDataRequest.Invoke(req);
            req.Execute();
            return req;
        }
    }
}
