namespace EVRIVIK.Security.Crypt.OpenSSL {
    using System;
    using System.Security;
    using System.Runtime.InteropServices;
    /*
    typedef struct _CERT_KEY_PROV_INFO {
  LPWSTR        pwszContainerName;
  LPWSTR        pwszProvName;
  DWORD         dwProvType;
  DWORD         dwFlags;
  DWORD         cProvParam;
  PCRYPT_KEY_PROV_PARAM rgProvParam;
  DWORD         dwKeySpec;
} CERT_KEY_PROV_INFO, *PCERT_KEY_PROV_INFO;
    */
    public struct CRYPT_KEY_PROV_INFO {
        /// <summary>
        /// Field order and types must match the native CERT_KEY_PROV_INFO layout exactly, because
        /// the struct is marshalled by position. The two strings are marshalled as wide (UTF-16)
        /// pointers.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        /// <summary>
        /// cProvParam is the number of entries in the native array at rgProvParam.
        /// </summary>
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }
}
