/*
 * Declares crypt32.dll entry points for creating a self-signed certificate, encoding an X.500 name
 * string and releasing a certificate context; SetLastError lets callers read the Win32 error code
 * after a failure.
 */
using System;
using System.Runtime.InteropServices;

namespace EVRIVIK.Security.Crypt.OpenSSL
{
    /// <summary>
    /// Provides an access to the win32 native exports required by the OpenSSL code.
    /// </summary>
    public class Win32
    {
        /// <summary>
        /// Returns a certificate context pointer, or IntPtr.Zero on failure, which must be released
        /// with CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertCreateSelfSignCertificate(IntPtr hProv, ref CERT_NAME_BLOB pSubjectIssuerBlob,
          UInt32 dwFlagsm, ref CRYPT_KEY_PROV_INFO pKeyProvInfo, IntPtr pSignatureAlgorithm, IntPtr pStartTime, IntPtr pEndTime, IntPtr other);


        /// <summary>
        /// Commonly called twice: first with a null pbEncoded so pcbEncoded receives the required
        /// size, then with a buffer of that size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertStrToName(UInt32 dwCertEncodingType, string pszX500,
            UInt32 dwStrType, IntPtr pvReserved, [In, Out] byte[] pbEncoded, ref UInt32 pcbEncoded, IntPtr other);

        /// <summary>
        /// Releases a context returned by CertCreateSelfSignCertificate.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(IntPtr hCertStore);
    }
}
