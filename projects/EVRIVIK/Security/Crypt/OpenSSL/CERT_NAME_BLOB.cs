namespace EVRIVIK.Security.Crypt.OpenSSL {
    using System;
    using System.Security;
    /*
    typedef struct _CERT_NAME_BLOB {
    DWORD cbData;
    BYTE *pbData;
}
     * */
    public struct CERT_NAME_BLOB {
        /// <summary>
        /// pbData points to unmanaged memory holding cbData bytes; the struct does not own that
        /// memory.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }
}
