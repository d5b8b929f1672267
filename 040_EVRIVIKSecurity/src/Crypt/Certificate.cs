/*
 * Wraps an X509Certificate2 so callers can create a self-signed certificate with a fresh RSA key,
 * load one from DER or PFX bytes or files, find one in a certificate store by attribute or through
 * the selection dialog, export it, add it to a store, and build Asymmetric.Implementation objects
 * from its keys. The single field m_Cert holds all state: null means no certificate, and Create
 * and every byte-level Load call Reset first so a previous certificate is released before a new
 * one is set. Creation goes through native CryptoAPI calls declared in the nested Win32 class,
 * while most other work uses the managed X509 classes. Nearly every public member shares one error
 * policy: when EncryptionImplementation.RethrowExceptions is set the exception is traced and
 * rethrown, otherwise it is traced through ExceptionInstrumentation and a null, false or no-op
 * result is returned.
 */
namespace EVRIVIK.Security.Crypt 
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using EVRIVIK.Instrumentation;


    public class Certificate: IDisposable
    {
        public class Win32
        {
            /// <summary>
            /// cbData is the byte count of the buffer at pbData; CreateUnsignedCertificate fills
            /// both from the encoded subject name in unmanaged memory that it allocates and frees
            /// itself, and the fields must keep this order because LayoutKind.Sequential maps them
            /// to the native struct by position.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] 
            public struct CERT_NAME_BLOB 
            {
                public int cbData; 
                public IntPtr pbData;
            }
            
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] 
            public struct CRYPT_KEY_PROV_INFO
            {
                [MarshalAs(UnmanagedType.LPWStr)]    public string pwszContainerName; 
                [MarshalAs(UnmanagedType.LPWStr)]    public string pwszProvName; 
                public uint dwProvType; 
                public uint dwFlags; 
                public uint cProvParam; 
                public IntPtr rgProvParam; 
                public uint dwKeySpec; 
            }
            
            /// <summary>
            /// Carries the PFX bytes to PFXImportCertStore; UploadPFXData allocates pbData with
            /// AllocHGlobal and frees it right after the import call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)] 
            public struct CRYPT_DATA_BLOB 
            {
                public int cbData; 
                public IntPtr pbData; 
            } 
          
            /// <summary>
            /// CreateUnsignedCertificate sets only year, month and day, so hour, minute, second and
            /// millisecond stay zero and the end time falls at midnight of that day.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
            public struct SYSTEMTIME 
                {
                public ushort wYear;
                public ushort wMonth;
                public ushort wDayOfWeek;
                public ushort wDay;
                public ushort wHour;
                public ushort wMinute;
                public ushort wSecond;
                public ushort wMilliseconds;
                }

            /// <summary>
            /// CreateUnsignedCertificate passes CRYPT_NEWKEYSET so each call makes a new key
            /// container, and CRYPT_EXPORTABLE so the generated key may later leave the container
            /// through a PFX export in ToBytes(string).
            /// </summary>
            public const uint CRYPT_USER_KEYSET      = 0x00000000;
            public const uint CRYPT_NEWKEYSET        = 0x00000008;
            public const uint CRYPT_MACHINE_KEYSET   = 0x00000020;
            public const uint CRYPT_EXPORTABLE       = 0x00000001;
            
            /// <summary>
            /// AT_SIGNATURE is the key spec given to CryptGenKey; of the provider names, the shown
            /// code only uses MS_ENHANCED_PROV together with PROV_RSA_FULL.
            /// </summary>
            public const uint AT_KEYEXCHANGE         = 1;
            public const uint AT_SIGNATURE           = 2;
            
            public const string MS_DEF_PROV          = "Microsoft Base Cryptographic Provider v1.0";
            public const string MS_STRONG_PROV       = "Microsoft Strong Cryptographic Provider";
            public const string MS_ENHANCED_PROV     = "Microsoft Enhanced Cryptographic Provider v1.0";
            public const uint   PROV_RSA_FULL        = 1;
            
            /// <summary>
            /// CERT_CREATE_SELFSIGN_NO_SIGN makes CertCreateSelfSignCertificate build the
            /// certificate without signing it; CERT_STORE_ADD_REPLACE_EXISTING makes Upload replace
            /// a matching certificate already in the target store.
            /// </summary>
            public const uint CERT_CREATE_SELFSIGN_NO_SIGN   = 1;
            public const uint X509_ASN_ENCODING              = 0x00000001;
            public const uint CERT_X500_NAME_STR             = 3;
            public const uint CERT_KEY_PROV_INFO_PROP_ID     = 2;
            public const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;
            
            /// <summary>
            /// Each Advapi32 import returns false on failure, and because SetLastError is true the
            /// error code can be read with Marshal.GetLastWin32Error straight after the call.
            /// </summary>
            [DllImport("Advapi32.dll. ", EntryPoint="CryptAcquireContext", SetLastError=true)]
            public static extern bool CryptAcquireContext(
                ref IntPtr phProv,
                [MarshalAs(UnmanagedType.LPStr)] string pszContainer,
                [MarshalAs(UnmanagedType.LPStr)] string pszProvider,
                uint dwProvType,
                uint dwFlags);
                      
            [DllImport("Advapi32.dll. ", EntryPoint="CryptGenKey", SetLastError=true)]
            public static extern bool CryptGenKey(
                IntPtr hProv,
                uint Algid,
                uint dwFlags,
                ref IntPtr phKey); 

            [DllImport("Advapi32.dll. ", EntryPoint="CryptReleaseContext", SetLastError=true)]
            public static extern bool CryptReleaseContext(
                IntPtr hProv,
                uint dwFlags); 

            [DllImport("Advapi32.dll. ", EntryPoint="CryptDestroyKey", SetLastError=true)]
            public static extern bool CryptDestroyKey(
                IntPtr hKey);
                
			/// <summary>
			/// Returns a native certificate context pointer or IntPtr.Zero; the caller owns the
			/// context and must free it with CertFreeCertificateContext, as Create does after
			/// wrapping it.
			/// </summary>
			[DllImport("crypt32.dll", EntryPoint="CertCreateSelfSignCertificate", SetLastError=true)] 
			public static extern IntPtr CertCreateSelfSignCertificate(
			    IntPtr hProv, 
			    ref CERT_NAME_BLOB pSubjectIssuerBlob, 
			    uint dwFlagsm, 
			    IntPtr pKeyProvInfo,
			    IntPtr pSignatureAlgorithm, 
			    IntPtr pStartTime,
			    ref SYSTEMTIME pEndTime,
			    IntPtr other);  

            /// <summary>
            /// Called twice by CreateUnsignedCertificate: first with a null buffer so only the
            /// needed size lands in pcbEncoded, then with a buffer of exactly that size.
            /// </summary>
            [DllImport("crypt32.dll", EntryPoint="CertStrToName", SetLastError=true)] 
            public static extern bool CertStrToName(
                uint dwCertEncodingType,
                string pszX500,
                uint dwStrType,
                IntPtr pvReserved,
                [In][Out] byte[] pbEncoded,
                ref uint pcbEncoded,		
                IntPtr other);

            [DllImport("crypt32.dll", EntryPoint="CertSetCertificateContextProperty", SetLastError=true)] 
            public static extern bool CertSetCertificateContextProperty(
                IntPtr hCert,
                uint dwPropId,
                uint dwFlags,
                ref CRYPT_KEY_PROV_INFO pvData); 

            [DllImport("crypt32.dll", EntryPoint="CertFreeCertificateContext", SetLastError=true)]
            public static extern bool CertFreeCertificateContext(IntPtr hCertStore);

            /// <summary>
            /// Upload passes X509Store.StoreHandle and X509Certificate2.Handle straight through, so
            /// both managed objects must still be open when this is called.
            /// </summary>
            [DllImport("crypt32.dll", EntryPoint="CertAddCertificateContextToStore", SetLastError=true)]
            public static extern bool CertAddCertificateContextToStore(
                IntPtr hCertStore, 
                IntPtr pCertContext, 
                uint dwAddDisposition, 
                IntPtr other);

            /// <summary>
            /// Returns a native store handle or IntPtr.Zero; Upload wraps the handle in an
            /// X509Store and closes it in its finally block.
            /// </summary>
            [DllImport("crypt32.dll", EntryPoint="PFXImportCertStore", SetLastError=true)]
            public static extern IntPtr PFXImportCertStore(
                ref CRYPT_DATA_BLOB pBlob, 
                [MarshalAs(UnmanagedType.LPWStr)] string pwszPassword, 
                uint dwFlags);            
        } // class Win32
    

        //FIELDS
        private X509Certificate2  m_Cert = null;
        
        /// <summary>
        /// Creates an empty instance; IsValid stays false until Create or Load succeeds.
        /// </summary>
        public Certificate()
        {
        }
        /// <summary>
        /// Keeps the caller's object itself rather than a copy, so Reset or Dispose on this
        /// instance also calls Reset on that object.
        /// </summary>
        public Certificate( X509Certificate2 cert)
        {
            m_Cert = cert;
        }
        /// <summary>
        /// Returns the internal reference, or null when empty, so anything done to it affects this
        /// instance.
        /// </summary>
        public X509Certificate2 Object
        {
            get
                {
                return m_Cert;
                }
        }
        public bool IsValid
        {
            get
                {
                return (m_Cert != null);
                }
        }
        /// <summary>
        /// Because Reset runs first, a failure in any native step leaves the instance empty and
        /// returns false instead of keeping the previous certificate.
        /// </summary>
        public bool Create(string strSubject)
        {
            Reset();
            IntPtr ptr = CreateUnsignedCertificate(strSubject);
            if(ptr == IntPtr.Zero)
                return false;
                
            // The native context is freed only after X509Certificate2 has been constructed from
            // it; freeing it first would hand the constructor a released pointer.
            m_Cert = new X509Certificate2(ptr);            
            Win32.CertFreeCertificateContext(ptr);
            return true;
        }
        /// <summary>
        /// Adds a copy of the certificate to the named store and does nothing when empty. A
        /// certificate without a private key goes through X509Store.Add; one with a private key is
        /// round-tripped through an in-memory PFX, imported with PFXImportCertStore, and the
        /// imported context is added with replace-existing so a matching entry in the store is
        /// overwritten.
        /// </summary>
        public void Upload(string strStoreName,StoreLocation location)
        {
            if(m_Cert == null)
                return;
            X509Store store = new X509Store(strStoreName,location);
            Certificate cloned = null;

            try
            {
                // All store work runs on a clone, so m_Cert itself is never handed to the store;
                // the clone is disposed in the outer finally block.
                cloned = this.Clone();
                store.Open(OpenFlags.ReadWrite);

                if(!cloned.m_Cert.HasPrivateKey)
                    {
                    store.Add(cloned.m_Cert);
                    }
                else
                    {
                    X509Store pfx = null;
                    X509Certificate2 imp = null;
  
                    try
                        {
                        // A fresh password is used for export and import. The PFX bytes
                        // exist only in memory during this call.
                        string pwd  = Guid.NewGuid().ToString("N");
                        byte[] data = cloned.ToBytes(pwd);
                        IntPtr ptr  = UploadPFXData(data,pwd);
                            if(ptr == IntPtr.Zero)
                                throw new EVRIVIK.Security.Crypt.EncryptionImplementation.ImplementationException("Cannot import PFX certificate.");
                        
                        // Wrapping the native store handle in an X509Store gives managed access to
                        // the imported certificates; pfx.Close releases the handle in the finally
                        // block.
                        pfx = new X509Store(ptr);
                        // Only the first imported certificate is added and any others are ignored;
                        // an empty store makes the indexer throw, which ends up in the outer
                        // catch.
                        imp = pfx.Certificates[0]; //only the first one
                            
                        bool b = 
                            Win32.CertAddCertificateContextToStore
                                (
                                    store.StoreHandle,
                                    imp.Handle,
                                    Win32.CERT_STORE_ADD_REPLACE_EXISTING,
                                    IntPtr.Zero
                                );
                            // The native error code is kept as a Win32Exception inside the
                            // ImplementationException, so the cause survives the rethrow.
                            if(!b)
                                {
                                Exception e = new Win32Exception(Marshal.GetLastWin32Error());
                                throw new EVRIVIK.Security.Crypt.EncryptionImplementation.ImplementationException("Cannot upload PFX certificate",e);
                                }                
                        }
                    finally
                        {
                        // Resetting imp and closing pfx release the imported certificate and its
                        // store whether or not the add succeeded.
                        if(imp != null)
                            imp.Reset();
                        if(pfx != null)
                            pfx.Close();
                        }
                    }
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                }
            finally
                {
                if(cloned != null)
                    cloned.Dispose();
                // The target store is closed here both after success and after an exception the
                // catch block swallowed.
                store.Close();
                }
        }
        /// <summary>
        /// Writes the PFX form to the file; nothing is written when the certificate has no private
        /// key, because ToBytes(string) returns null in that case.
        /// </summary>
        public void Export(string strFileName,string strPassword)
        {
            if(m_Cert == null)
                return;
            
            try
                {
                byte[] rgData = ToBytes(strPassword);
                if(rgData != null)
                    EVRIVIK.IO.BinaryIO.WriteFile(strFileName,rgData);
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                }
        }
        /// <summary>
        /// Writes only the public certificate in DER form (X509ContentType.Cert), with no private
        /// key, so it works for any loaded certificate.
        /// </summary>
        public void Export(string strFileName)
        {
            if(m_Cert == null)
                return;

            try
                {
                byte[] rgData = ToBytes();
                if(rgData != null)
                    EVRIVIK.IO.BinaryIO.WriteFile(strFileName,rgData);
                }
             catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    { 
                    Trace.WriteLine(e.ToString());  
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                }
        }
        /// <summary>
        /// A null result does not always mean an error: it is also returned when empty or when
        /// there is no private key. The export only succeeds when the key is exportable, which
        /// Load(byte[], string) always requests.
        /// </summary>
        public byte[] ToBytes(string strPassword)
        {
            if(m_Cert == null)
                return null;
            if(!m_Cert.HasPrivateKey)
                return null;
            try
                {
                return m_Cert.Export(X509ContentType.Pfx,strPassword);
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                return null;
                }
        }
        /// <summary>
        /// Returns the DER encoding of the certificate alone, with or without a private key, or
        /// null when empty or after a swallowed error.
        /// </summary>
        public byte[] ToBytes()
        {
            if(m_Cert == null)
                return null;
            try
                {
                return  m_Cert.Export(X509ContentType.Cert);
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                return null;
                }
        }
        /// <summary>
        /// Builds a certificate context for CN=strSubject with a fresh RSA signature key and
        /// returns it, or IntPtr.Zero on failure. Each early exit releases what was acquired so
        /// far, the key handle before the provider context, and the caller owns and must free the
        /// returned context.
        /// </summary>
        private IntPtr CreateUnsignedCertificate(string strSubject)
        {
            // The container name is "K-" followed by the 32 hex digits of a new GUID in N format,
            // so each call gets a distinct container and CRYPT_NEWKEYSET does not run into an
            // existing one.
            Guid guid = Guid.NewGuid();
            string strKeyName = guid.ToString("N");
            string strName = "K-" + strKeyName;
            
            IntPtr ptrHandle = IntPtr.Zero;
            bool b = 
                Win32.CryptAcquireContext
                    (
                    ref ptrHandle,
                    strName,
                    Win32.MS_ENHANCED_PROV, 
                    Win32.PROV_RSA_FULL,
                    Win32.CRYPT_NEWKEYSET
                    );
            if(!b)
                {
                new Win32Exception(Marshal.GetLastWin32Error());
                return IntPtr.Zero; // unsuccessful exit
                } 
                                  
            // A true result with a zero handle is also treated as failure; at this point no key
            // exists yet, so nothing is released.
            if(ptrHandle == IntPtr.Zero)
                return IntPtr.Zero;

            IntPtr ptrKeyHandle = IntPtr.Zero;
            // Generates an exportable signature key pair in the new container; ptrKeyHandle is
            // destroyed at the end, while the container itself is not deleted here.
            b = 
                Win32.CryptGenKey
                    (
                    ptrHandle,
                    Win32.AT_SIGNATURE,
                    Win32.CRYPT_EXPORTABLE,
                    ref ptrKeyHandle
                    );

            if(!b)
                {
                new Win32Exception(Marshal.GetLastWin32Error());   
                Win32.CryptReleaseContext(ptrHandle, 0);
                return IntPtr.Zero; // unsuccessful exit
                }
            
            byte[] enName = null;
            uint cbName = 0;

	        string strMyName ="CN="+strSubject;
            // This first call passes no buffer, so CertStrToName only writes the needed size into
            // cbName; for example Create("Server1") encodes the name string CN=Server1.
            b =
                Win32.CertStrToName
                    ( 
                    Win32.X509_ASN_ENCODING,
                    strMyName,
                    Win32.CERT_X500_NAME_STR,
                    IntPtr.Zero,
                    null,
                    ref cbName,
                    IntPtr.Zero
                    );                    
                    
            if(!b)
                {
                new Win32Exception(Marshal.GetLastWin32Error()); 
                Win32.CryptDestroyKey(ptrKeyHandle);
                Win32.CryptReleaseContext(ptrHandle, 0);
                return IntPtr.Zero; // unsuccessful exit
                }
                
            enName = new byte[cbName];
            // The second call fills enName with the encoded name, now that cbName holds the size
            // the first call reported.
            Win32.CertStrToName
                ( 
                Win32.X509_ASN_ENCODING,
                strMyName,
                Win32.CERT_X500_NAME_STR,
                IntPtr.Zero,
                enName,
                ref cbName,
                IntPtr.Zero
                ); 
                            
            Win32.CERT_NAME_BLOB SubjectIssuerBlob;
            SubjectIssuerBlob = new Win32.CERT_NAME_BLOB ();
            // The encoded name is copied to unmanaged memory because CERT_NAME_BLOB holds a raw
            // pointer; that memory is freed after CertCreateSelfSignCertificate returns.
            SubjectIssuerBlob.pbData = Marshal.AllocHGlobal(enName.Length);
            Marshal.Copy(enName, 0, SubjectIssuerBlob.pbData, enName.Length);
            SubjectIssuerBlob.cbData = enName.Length;

            // The end time is a fixed calendar date, while start time, signature algorithm and key
            // provider info are passed as IntPtr.Zero.
            Win32.SYSTEMTIME endTime = new Win32.SYSTEMTIME ();
            endTime.wYear   = 2037;
            endTime.wMonth  = 1;
            endTime.wDay    = 1;
                                     
            IntPtr certPtr = IntPtr.Zero;
            certPtr = Win32.CertCreateSelfSignCertificate
                ( 
                ptrHandle,
                ref SubjectIssuerBlob,
                Win32.CERT_CREATE_SELFSIGN_NO_SIGN,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                ref endTime,
                IntPtr.Zero
                ); 
             if (certPtr == IntPtr.Zero) 	
                {
                new Win32Exception(Marshal.GetLastWin32Error()); 
                }

            // Cleanup runs whether or not the create call succeeded: name buffer, key handle and
            // provider context are released, and certPtr, possibly zero, goes back to Create.
            Marshal.FreeHGlobal(SubjectIssuerBlob.pbData);        
            Win32.CryptDestroyKey(ptrKeyHandle);
            Win32.CryptReleaseContext(ptrHandle, 0);                
            
            return certPtr;
        }        
        /// <summary>
        /// Copies the PFX bytes to unmanaged memory, imports them with the given password and frees
        /// the buffer afterwards, returning the store handle or IntPtr.Zero. The password must be
        /// the one used by ToBytes, which Upload ensures by passing the same value to both.
        /// </summary>
        private IntPtr UploadPFXData(byte[] data,string strPassword)
        {
            Win32.CRYPT_DATA_BLOB cdb;
            cdb = new Win32.CRYPT_DATA_BLOB();
            cdb.pbData = Marshal.AllocHGlobal(data.Length);
            cdb.cbData = data.Length;
            Marshal.Copy(data,0,cdb.pbData, data.Length);            
            
            IntPtr ptrStore = 
                Win32.PFXImportCertStore
                    (
                    ref cdb,
                    strPassword,
                    1
                    );

            if(ptrStore == IntPtr.Zero)
                {
                new Win32Exception(Marshal.GetLastWin32Error());
                }
            
            Marshal.FreeHGlobal(cdb.pbData);
            
            return ptrStore;
        }
        /// <summary>
        /// Reads the whole file and delegates to Load(byte[]); a read error clears m_Cert and then
        /// follows the shared error policy.
        /// </summary>
        public bool Load(string strCERFile)
        {
            try
                {
                byte[] data = EVRIVIK.IO.BinaryIO.ReadFile(strCERFile);         
                return Load(data);
                }
            catch(Exception e)
                {
                m_Cert = null;
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;  		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return false;
                    }
                }
        }
        /// <summary>
        /// Reads the whole PFX file and delegates to Load(byte[], string) with the password; a read
        /// error clears m_Cert.
        /// </summary>
        public bool Load(string strPFXFile,string strPassword)
        {
            try
                {
                byte[] data = EVRIVIK.IO.BinaryIO.ReadFile(strPFXFile);         
                return Load(data,strPassword);
                }
            catch(Exception e)
                {
                m_Cert = null;
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return false;
                    }
                }
        }
        /// <summary>
        /// Reset releases any previous certificate before the import, so a failed load leaves the
        /// instance empty and IsValid false rather than keeping the old certificate.
        /// </summary>
        public bool Load(byte[] rawData)
        {
            try
                {
                Reset();                
                m_Cert = new X509Certificate2();
                m_Cert.Import(rawData);    
                return true;     
                }
            catch(Exception e)
                {
                m_Cert = null;
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return false;
                    }
                }
         }
        /// <summary>
        /// Exportable is always requested so the key can be exported again by ToBytes(string),
        /// which Clone and Upload rely on; MachineKeySet is added only when
        /// EncryptionImplementation.UseMachineKeySet is set.
        /// </summary>
        public bool Load(byte[] rawData,string strPassword)
        {
            try
                {
                Reset();
                m_Cert = new X509Certificate2();
                m_Cert.Import(rawData,strPassword,X509KeyStorageFlags.Exportable | (EVRIVIK.Security.Crypt.EncryptionImplementation.UseMachineKeySet ? X509KeyStorageFlags.MachineKeySet : 0));
                return true;     
                }
            catch(Exception e)
                {
                m_Cert = null;
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return false;
                    }
                }
         }
        /// <summary>
        /// Chooses which certificate property Get compares with the search string; every comparison
        /// is exact, case-sensitive string equality.
        /// </summary>
        public enum SearchAttribute
        {
            SerialNumber,
            Subject,
            Issuer,
       };
        /// <summary>
        /// Without search criteria, this falls through to the selection dialog with a fixed caption
        /// and message.
        /// </summary>
        public static Certificate Get(string strStoreName, StoreLocation location)
        {
            return Get(strStoreName, location,"Select Certificate","No search criteria exists:\nplease select certificate using selection UI.");
        }

        /// <summary>
        /// Searches by subject, the attribute that matches certificates made by Create.
        /// </summary>
        public static Certificate Get(string strStoreName, StoreLocation location, string strSearchData)
        {
            return Get(strStoreName,location,strSearchData,SearchAttribute.Subject);
        }
        /// <summary>
        /// Returns a wrapper for the first certificate in store order that matches, or null. An
        /// empty strSearchData shows the selection dialog instead; strSearchData must not be null
        /// because its Length is read first.
        /// </summary>
        public static Certificate Get(string strStoreName, StoreLocation location, string strSearchData, SearchAttribute attr)
        {
            if(strSearchData.Length == 0)
                return Get(strStoreName,location);
                
            X509Store store = new X509Store(strStoreName,location);
            try
                {
                store.Open(OpenFlags.ReadOnly);                
                
                foreach(X509Certificate2 x in store.Certificates)
                    {
                    bool found = false;
                    switch(attr)
                        {
                        case SearchAttribute.Issuer:
                            if(x.Issuer == strSearchData)
                                found = true;
                        break;
                        case SearchAttribute.SerialNumber:
                            if(x.SerialNumber == strSearchData)
                                found = true;
                        break;
                        case SearchAttribute.Subject:
                            // CN= is prepended, so searching for "Server1" finds a certificate
                            // whose full subject is exactly CN=Server1, as Create("Server1")
                            // produces, while a subject such as CN=Server1, O=Org does not match.
                            if(x.Subject == "CN="+strSearchData)
                                found = true;
                        break;
                        }
                    if(found)
                        {
                        // The returned object wraps a new X509Certificate2 made from x before the
                        // using block ends; disposing the temporary wrapper resets x itself, so
                        // returning that wrapper would hand back a reset certificate.
                        using(Certificate c = new Certificate(x))
                            {
                            return new Certificate(new X509Certificate2(c.Object));
                            }
                        }
                    }

                }            
             catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return null;
                    }
                }
            finally
                {
                store.Close();
                }
            // Reached when the store holds no matching certificate.
            return null;
             
        }
        /// <summary>
        /// Shows the X509Certificate2UI selection dialog over the whole store in single-selection
        /// mode and returns the chosen certificate, or null when the returned collection is empty.
        /// </summary>
        public static Certificate Get(string strStoreName, StoreLocation location, string strCaption, string strMessage)
        {
            X509Store store = new X509Store(strStoreName,location);
            try
                {
                store.Open(OpenFlags.ReadOnly);               
                X509Certificate2Collection collection = 
                       X509Certificate2UI.SelectFromCollection(
                       store.Certificates, 
                       strCaption,
                       strMessage,                       
                       X509SelectionFlag.SingleSelection
                       );
                if((collection != null) && (collection.Count > 0))
                    return new Certificate(collection[0]);
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    return null;
                    }
                }
            finally
                {
                store.Close();
                }
            return null;
        }
        /// <summary>
        /// Opens the standard certificate dialog for m_Cert and does nothing when empty.
        /// </summary>
        public void Display()
        {
            if(m_Cert == null)
                return;
            try
                {
                X509Certificate2UI.DisplayCertificate(m_Cert);
                }
            catch(Exception e)
                {
                if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                    {
                    Trace.WriteLine(e.ToString());
		            throw e;		
		            }
		        else
		            {
                    ExceptionInstrumentation.Trace(e);
                    }
                }
        }
      /// <summary>
      /// Serialises the certificate's public key with KeyService.GenerateKey and loads it into a
      /// new RSACryptoServiceProvider, so the returned Implementation does not hold the
      /// certificate's own key object. Because this property is named EncryptionImplementation, the
      /// class of the same name has to be written fully qualified everywhere inside Certificate.
      /// </summary>
      public Asymmetric.Implementation EncryptionImplementation
        {
            get
                {
                if(!IsValid)
                    return null;

                try
                    {
                    AsymmetricAlgorithm pub = m_Cert.PublicKey.Key;
                    byte[] data = Asymmetric.KeyService.GenerateKey(pub,false,true);
                    pub         = new RSACryptoServiceProvider();
                    Asymmetric.KeyService.LoadKey(pub,data,true);
            
                    Asymmetric.Implementation impl = new Asymmetric.Implementation();
                    impl.Attach(pub);
                
                    return impl;
                    }
                catch(Exception e)
                    {
                    if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                        {
                        Trace.WriteLine(e.ToString());
		                throw e;		
		                }
		            else
		                {
                        ExceptionInstrumentation.Trace(e);
                        return null;
                        }
                    }
                }
        }
  
        /// <summary>
        /// Works like EncryptionImplementation but starts from PrivateKey and passes true as the
        /// first GenerateKey flag; it also returns null when the certificate has no private key.
        /// </summary>
        public Asymmetric.Implementation DecryptionImplementation
        {
            get
                {
                if(!IsValid)
                    return null;
                if(!m_Cert.HasPrivateKey)
                    return null;

                try
                    {
                    AsymmetricAlgorithm pub = m_Cert.PrivateKey;
                    byte[] data = Asymmetric.KeyService.GenerateKey(pub,true,true);
                    pub         = new RSACryptoServiceProvider();
                    Asymmetric.KeyService.LoadKey(pub,data,true);
            
                    Asymmetric.Implementation impl = new Asymmetric.Implementation();
                    impl.Attach(pub);
                
                    return impl;
                    }
                catch(Exception e)
                    {
                    if(EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
                        {
                        Trace.WriteLine(e.ToString());
		                throw e;		
		                }
		            else
		                {
                        ExceptionInstrumentation.Trace(e);
                        return null;
                        }
                    }
                }
        }
        /// <summary>
        /// With a private key, the copy is made by a PFX export and import under a one-time random
        /// password; otherwise it goes through DER bytes. An empty source gives an empty clone.
        /// </summary>
        public Certificate Clone()
        {
            Certificate c = new Certificate();
            if(this.m_Cert != null)
                {
                if(m_Cert.HasPrivateKey)
                    {
                    string pwd  = Guid.NewGuid().ToString("N");
                    byte[] data = ToBytes(pwd);
                    c.Load(data,pwd);
                    }
                else
                    {
                    byte[] data = ToBytes();
                    c.Load(data);
                    }
                }
            return c;
        }
        /// <summary>
        /// The work sits in a finally block, which a thread abort does not interrupt, so resetting
        /// the certificate and clearing m_Cert happen together.
        /// </summary>
        public void Reset()
        {
            if(m_Cert != null)
                {
                try
                    {
                    }
                finally
                    {
                    m_Cert.Reset();
                    m_Cert = null;
                    }
                }
        }
        /// <summary>
        /// Dispose only resets, so the instance can still be filled again afterwards by Create or
        /// Load.
        /// </summary>
        public void Dispose()
        {
            this.Reset();
        }

    } // class Certificate
} // ns: EVRIVIK.Security.Crypt
