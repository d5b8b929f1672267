/*
 * Declares P/Invoke bindings to crypt32.dll for encoding an X.500 name string, creating a
 * self-signed certificate from that encoded name, and releasing the returned certificate context.
 */
using System;
using System.Runtime.InteropServices;

namespace EVRIVIK.Security.Crypt.OpenSSL
{
  public class Win32
  {
    /// <summary>
    /// Returns a certificate context pointer, or IntPtr.Zero on failure; SetLastError lets
    /// Marshal.GetLastWin32Error report why.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern IntPtr CertCreateSelfSignCertificate(
      IntPtr hProv,
      ref CERT_NAME_BLOB pSubjectIssuerBlob,
      uint dwFlagsm,
      ref CRYPT_KEY_PROV_INFO pKeyProvInfo,
      IntPtr pSignatureAlgorithm,
      IntPtr pStartTime,
      IntPtr pEndTime,
      IntPtr other);

    /// <summary>
    /// Passing null for pbEncoded writes the needed byte count to pcbEncoded, so callers can size
    /// the buffer before a second call.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true)]
    public static extern bool CertStrToName(
        uint dwCertEncodingType,
        string pszX500,
        uint dwStrType,
        IntPtr pvReserved,
        [In, Out] byte[] pbEncoded,
        ref uint pcbEncoded,
        IntPtr other);


    /// <summary>
    /// Each non-zero context from CertCreateSelfSignCertificate needs this call to free it.
    /// </summary>
    [DllImport("Crypt32.dll", SetLastError = true)]
    public static extern bool CertFreeCertificateContext(IntPtr hCertStore);
  }

}
