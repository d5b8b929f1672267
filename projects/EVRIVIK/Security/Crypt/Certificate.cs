using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

using EVRIVIK.IO;
using static EVRIVIK.Security.Crypt.Asymmetric;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Security.Crypt
{
	/// <summary>
	/// Certificate ise used for asymmetric data encryption.
	/// This class is a wrapper for the <see cref="X509Certificate2">X509Certificate2</see> type,
	/// which is a .Net representation of WinAPI X509 certificate data object.
	/// </summary>
	public class Certificate :  IDisposable
	{
		/// <summary>
		/// Native certificate data.
		/// The native data objects are represented in .Net using different classes.
		/// Data context (WinAPI HCERTSTORE) is represented using X509Store class.
		/// The single certificate data is represented using X509Certificate2.
		/// </summary>
		private X509Certificate2	m_Cert;

		#region Public members

		/// <summary>
		/// Default constructor.
		/// Initializes empty object.
		/// </summary>
		public Certificate()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cert">
		/// The X509Certificate2 object containing certificate data.
		/// </param>
		public Certificate(X509Certificate2 cert)
		{
			// The certificate is stored as is, not copied. Disposing this wrapper resets the
			// caller's object.
			m_Cert = cert;
		}

		/// <summary>
		/// The native object which is stored in the wrapper.
		/// </summary>
		public X509Certificate2 Object	{ get	{	return m_Cert;	} }
		
		/// <summary>
		/// Indicates that valid native certificate data is stored in the wrapper.
		/// </summary>
		public bool IsValid				{ get	{	return (m_Cert != null);	} }

		/// <summary>
		/// Creates a new self-signed certificate.
		/// If successful, the created certificate is attached to the wrapper.
		/// </summary>
		/// <param name="strSubject">
		/// A X-500 encoded value that uniquely identifies owner of the certificate.
		/// </param>
		/// <returns>
		/// True if a new certificate was successfully created and attached to the wrapper.
		/// False otherwise.
		/// </returns>
		public bool Create(string strSubject)
		{
			// Reset the wrapper
			Reset();

			//	Create new certificate and get the context
			IntPtr pContext	= CreateUnsignedCertificate(strSubject);
			// The wrapper was already reset above, so a failed creation leaves it empty (IsValid
			// is false).
			if (pContext == IntPtr.Zero)	return false;

			// Create the certificate object
			m_Cert			= new X509Certificate2(pContext);

			// Free the native resource
			Win32.CertFreeCertificateContext(pContext);
			
			// That's it
			return true;
		}

		/// <summary>
		/// Uploads the certificate with private key to the specified certificate store. 
		/// </summary>
		/// <param name="strStoreName">
		/// The name of the certificate store as a string.
		/// For the list of available store names see the header of WinCrypt.H
		/// </param>
		/// <param name="location">
		/// A <see cref="StoreLocation"/> element that describes where is the certificate store is located.
		/// </param>
		public void Upload(string strStoreName, StoreLocation location)
		{
			// An empty wrapper is ignored, so no store is opened.
			if (m_Cert == null)	return;

			X509Store store	= new X509Store(strStoreName, location);
			Certificate	cert	= null;
			try
			{
				// Prepare (sometimes) exportable certificate with public key and private key
				cert	= Clone();
			
				// Open store for read/write
				store.Open(OpenFlags.ReadWrite);

				// We cannot just add non-exportable certificate.
				// We need to export it and import again,
				// so that it becomes exportable and we do not loose the key.

				// Check if the certificate has private key
				if (!cert.m_Cert.HasPrivateKey)	store.Add(cert.m_Cert);
				else							// Add certificate with private key the hard way...
				{
					X509Store		tempStore	= null;
					X509Certificate2	newCert		= null;
					try
					{
						// Create PFX data, which can be used for exporting X-509 certificates
						// through WinAPI
						string	strPfxPassword	= Guid.NewGuid().ToString("N");
						byte[]	data	= cert.ToBytes(strPfxPassword);

						// Import PFX data (this makes internal WinAPI certificate exportable)
						IntPtr	hCertStore		= UploadPFXData(data, strPfxPassword);
						if (hCertStore == IntPtr.Zero)
						{
							// PFXImportCertStore returns zero on failure, and the Win32 error is
							// not carried over, so this exception holds only a fixed message.
							throw new EncryptionImplementation.ImplementationException("Cannot import PFX certificate.");
						}

						// Attach the certificate store object to the resulting certificate store handle
						tempStore			= new X509Store(hCertStore);
						// Retrieve the imported certificat object
						newCert		= tempStore.Certificates[0];
						// Add the exportable certificate object to the specified certificate store
						if (!Win32.CertAddCertificateContextToStore(store.StoreHandle, newCert.Handle,
							Win32.CERT_STORE_ADD_REPLACE_EXISTING, IntPtr.Zero))
						{
							Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
							throw new EncryptionImplementation.ImplementationException("Cannot upload PFX certificate", e);
						}
					}
					finally
					{
						// The imported copy and its temporary store are released whether or not
						// the add succeeded. The target store keeps its own reference to the added
						// context.
						if (newCert != null)	newCert.Reset();
						if (tempStore != null)	tempStore.Close();
					}
				}
			}
			catch (Exception e)
			{
				// When RethrowExceptions is set the exception is traced and propagated. Otherwise
				// it is logged with full details and the method returns quietly, so callers must
				// check the result.
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
			}
			finally
			{
				if (cert != null)	cert.Dispose();
				store.Close();
			}
		}

		/// <summary>
		/// Exports the certificate with private key to the specified file using recommended password.
		/// </summary>
		/// <param name="strFileName">
		/// Name of the file where the X509 data should be written.
		/// </param>
		/// <param name="strPassword">
		/// The password, which would be required when the saved PFX file is used for loading the certificate.
		/// </param>
		public void Export(string strFileName, string strPassword)
		{
			if (m_Cert == null)	return;

			try
			{
				// Save to the file using PFX format
				byte[]	data	= ToBytes(strPassword);
				// Null data from ToBytes (no private key, or an export failure that was swallowed)
				// means no file is written.
				if (data != null)	BinaryIO.WriteFile(strFileName, data, 0, -1);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
			}
		}

		/// <summary>
		/// Exports the certificate (calling <see cref="ToBytes()">ToBytes()</see>) to the specified file.
		/// </summary>
		/// <param name="strFileName">
		/// Name of the file where the X509 data should be written.
		/// </param>
		public void Export(string strFileName)
		{
			if (m_Cert == null)	return;

			try
			{
				// Save to the file using X509 format
				byte[]	data	= ToBytes();
				// The data count of -1 is passed to WriteFile as the length to write.
				if (data != null)	BinaryIO.WriteFile(strFileName, data, 0, -1);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
			}
		}

		/// <summary>
		/// Converts the certificate with private key to a byte buffer and returns as a binary array.
		/// </summary>
		/// <param name="strPassword">
		/// The passnoard, which would be required when the exported PFS file is used for loading the certoficate.
		/// </param>
		/// <returns>
		/// Binary data of the certificate, if successful.
		/// Null, if the certificate is empty or does not have private key or cannot be exported.
		/// </returns>
		public byte[] ToBytes(string strPassword)
		{
			if (m_Cert == null)				return null;
			else if (!m_Cert.HasPrivateKey)	return null;

			try
			{
				return m_Cert.Export(X509ContentType.Pfx, strPassword);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return null;
			}
		}

		/// <summary>
		/// Converts the certificate with public key to a byte buffer and returns as a binary array.
		/// </summary>
		/// <returns>
		/// Binary data of the certificate, if successful.
		/// Null, if the certificate is empty or cannot be exported.
		/// </returns>
		public byte[] ToBytes()
		{
			if (m_Cert == null)	return null;

			try
			{
				return m_Cert.Export(X509ContentType.Cert);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return null;
			}
		}

		#endregion

		#region Internals

		/// <summary>
		/// Creates self-signed certificate.
		/// See the comments in sources for the workflow.
		/// </summary>
		/// <param name="strSubject">
		/// A X-500 encoded value that uniquely identifies owner of the certificate.
		/// </param>
		/// <returns>
		/// Pointer to the created context, if successful.
		/// Zero otherwise.
		/// </returns>
		IntPtr CreateUnsignedCertificate(string strSubject)
		{
			// To generate the certificate, we need to
			// 1. acquire a cryptographic context
			// a) acquire a container name
			Guid	guid		= Guid.NewGuid();
			string	strGuid	= guid.ToString("N");
			// A fresh GUID gives each created certificate its own key container, so
			// CRYPT_NEWKEYSET does not fail because a container already exists.
			string	strCont	= "K-" + strGuid;

			// b) acquire a context
			IntPtr	pContext	= IntPtr.Zero;
			if (!Win32.CryptAcquireContext(ref pContext, strCont, Win32.MS_ENHANCED_PROV,
				Win32.PROV_RSA_FULL, Win32.CRYPT_NEWKEYSET))
			{
				Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
				// On every failure path the native handles acquired so far are released before
				// returning zero. The Win32Exception objects are created but not thrown.
				return IntPtr.Zero;
			}
			else if (pContext == IntPtr.Zero)	return IntPtr.Zero;

			// 2. generate the key
			IntPtr	pKey	= IntPtr.Zero;
			// The flag value 1 is CRYPT_EXPORTABLE, so the generated signature key can later be
			// exported to PFX by ToBytes(string).
			if (!Win32.CryptGenKey(pContext, Win32.AT_SIGNATURE, 1, ref pKey))
			{
				Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
				Win32.CryptReleaseContext(pContext, 0);
				return IntPtr.Zero;
			}

			// 3. convert X.500 string to the binary data
			byte[]	buffer	= null;
			uint		nLen		= 0;
			// The subject is always wrapped as a common name, so callers pass the bare name
			// without a "CN=" prefix. Get matches by Subject in the same way.
			string	strX500	= string.Format("CN={0}", strSubject);
			// The first call passes a null buffer so CertStrToName only reports the required size
			// in nLen. The second call fills a buffer of exactly that size.
			if (!Win32.CertStrToName(Win32.X509_ASN_ENCODING, strX500, Win32.CERT_X500_NAME_STR, IntPtr.Zero,
				buffer, ref nLen, IntPtr.Zero))
			{
				Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
				Win32.CryptDestroyKey(pKey);
				Win32.CryptReleaseContext(pContext, 0);
				return IntPtr.Zero;
			}
			buffer	= new byte[nLen];
			Win32.CertStrToName(Win32.X509_ASN_ENCODING, strX500, Win32.CERT_X500_NAME_STR, IntPtr.Zero,
				buffer, ref nLen, IntPtr.Zero);

			// 4. create the context of unsigned certificate
			Win32.CERT_NAME_BLOB	Name		= new Win32.CERT_NAME_BLOB();
			Name.pbData		= Marshal.AllocHGlobal(buffer.Length);
			Marshal.Copy(buffer, 0, Name.pbData, buffer.Length);
			Name.cbData		= buffer.Length;
			Win32.SYSTEMTIME	Time	= new Win32.SYSTEMTIME();
			// Only year, month and day are set. The hour, minute and second fields stay zero, so
			// the certificate expires at midnight of that day.
			Time.wYear		= 2037;
			Time.wMonth		= 1;
			Time.wDay		= 1;
			IntPtr	pUnsignedContext	= IntPtr.Zero;
			// CERT_CREATE_SELFSIGN_NO_SIGN makes CryptoAPI build the context without signing it.
			// The null start time leaves the start date to CryptoAPI, while the end date is fixed
			// by Time.
			pUnsignedContext		= Win32.CertCreateSelfSignCertificate(pContext, ref Name, Win32.CERT_CREATE_SELFSIGN_NO_SIGN, 
					IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref Time, IntPtr.Zero);
			if (pUnsignedContext == IntPtr.Zero)
			{
				Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
			}
			// The name buffer, the key and the provider handle are freed on both the success and
			// the failure path. The returned context is released by the caller (Create calls
			// CertFreeCertificateContext).
			Marshal.FreeHGlobal(Name.pbData);
			Win32.CryptDestroyKey(pKey);
			Win32.CryptReleaseContext(pContext, 0);
	
			// That's it
			return pUnsignedContext;
		}

		/// <summary>
		/// Uploads certificate using PFX data, which contains X509 data and password to open it.
		/// </summary>
		/// <param name="data">
		/// The PFX data.
		/// </param>
		/// <param name="strPassword">
		/// Password to access the certificate.
		/// </param>
		/// <returns>
		/// Pointer to the certificate store, if successful.
		/// Zero otherwise.
		/// </returns>
		IntPtr UploadPFXData(byte[] data, string strPassword)
		{
			// Place the contents of the byte array in CRYPT_DATA_BLOB
			Win32.CRYPT_DATA_BLOB	Blob	= new Win32.CRYPT_DATA_BLOB();
			Blob.pbData		= Marshal.AllocHGlobal(data.Length);
			// The buffer is allocated in unmanaged memory because PFXImportCertStore reads it
			// through a raw pointer. It is freed right after the import on every path.
			Blob.cbData		= data.Length;
			Marshal.Copy(data, 0, Blob.pbData, data.Length);

			//	Import the certificate store
			IntPtr	hCertStore	= Win32.PFXImportCertStore(ref Blob, strPassword,
									Win32.CRYPT_EXPORTABLE);
			if (hCertStore == IntPtr.Zero)
			{
				Win32Exception	e	= new Win32Exception(Marshal.GetLastWin32Error());
			}
			Marshal.FreeHGlobal(Blob.pbData);
			return hCertStore;
		}

		#endregion 

		#region Creation 

		/// <summary>
		/// Loads the certificate from a file.
		/// The file should contain just an X509 object without a private key.
		/// </summary>
		/// <param name="strCERFile">
		/// The name of the file, which contains the X509 object.
		/// </param>
		/// <returns>
		/// True if the attempt was successful.
		/// </returns>
		public bool Load(string strCERFile)
		{
			try
			{
				// Reset the certificate state
				Reset();

				// Create X509 certificate object
				m_Cert	= new X509Certificate2();
				// Load the certificate
				m_Cert.Import(strCERFile);

				//	We are done
				return true;
			}
			catch (Exception e)
			{
				// On failure the field is cleared, so the object never keeps a partially imported
				// certificate.
				m_Cert	= null;
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}

				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return false;
			}
		}

		/// <summary>
		/// Loads the certificate from a file.
		/// The file should contain a PFX object with a private key.
		/// </summary>
		/// <param name="strPFXFile">
		/// The name of the file, which contains the PFX data.
		/// </param>
		/// <param name="strPassword">
		/// The password which is used to access the certificate (private key).
		/// </param>
		/// <returns>
		/// True if the attempt was successful.
		/// </returns>
		public bool Load(string strPFXFile, string strPassword)
		{
			try
			{
				// Reset the certificate state
				Reset();

				// Create X509 certificate object
				m_Cert		= new X509Certificate2();
				// Load the certificate
				m_Cert.Import(strPFXFile, strPassword, 
								X509KeyStorageFlags.Exportable |
								(EVRIVIK.Security.Crypt.EncryptionImplementation.UseMachineKeySet ? X509KeyStorageFlags.MachineKeySet : 0));

				//	We are done
				return true;
			}
			catch (Exception e)
			{
				m_Cert	= null;
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}

				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return false;
			}
		}

		/// <summary>
		/// Loads the certificate from a raw data.
		/// The data should contain just an X509 object without a private key.
		/// </summary>
		/// <param name="rawData">
		/// The array of bytes containing X509 data.
		/// </param>
		/// <returns>
		/// True if the attempt was successful.
		/// </returns>
		public bool Load(byte[] rawData)
		{
			// The raw data goes through a temporary file because loading is implemented on top of
			// the file-based import. The using block removes the file after Load returns.
			using (TempFile  file = new TempFile("EVRIVIK_X509_"))
			{
				file.Write(rawData);
				return Load(file.FileName);
			}
		}

		/// <summary>
		/// Loads the certificate from a raw data.
		/// The data should contain a PFX object with a private key.
		/// </summary>
		/// <param name="rawData">
		/// The array of bytes containing PFX data.
		/// </param>
		/// <param name="strPassword">
		/// The password which is used to access the certificate (private key).
		/// </param>
		/// <returns>
		/// True if the attempt was successful.
		/// </returns>
		public bool Load(byte[] rawData, string strPassword)
		{
			using (TempFile file = new TempFile("EVRIVIK_X509_"))
			{
				file.Write(rawData);
				return Load(file.FileName, strPassword);
			}
		}

		/// <summary>
		/// Loads certificate from a certificate store.
		/// </summary>
		/// <param name="strStoreName">
		/// The name of the certificate store as a string.
		/// For the list of available store names see the header of WinCrypt.H
		/// </param>
		/// <param name="location">
		/// A <see cref="StoreLocation"/> sign that describes where the certificate store is located.
		/// </param>
		/// <returns>
		/// A Certificate object, if the attempt was successful
		/// Null, otherwise.
		/// </returns>
		public static Certificate Get(string strStoreName, StoreLocation location)
		{
			// The two-argument overload opens the selection dialog with default caption and
			// message texts.
			return Get(strStoreName, location, "Select Certificate", "No search criteria exists:\nplease select certificate using selection UI.");
		}

		/// <summary>
		/// Loads certificate from a certificate store.
		/// </summary>
		/// <param name="strStoreName">
		/// The name of the certificate store as a string.
		/// For the list of available store names see the header of WinCrypt.H
		/// </param>
		/// <param name="location">
		/// A <see cref="StoreLocation"/> sign that describes where the certificate store is located.
		/// </param>
		/// <param name="strSearchData">
		/// The search criteria data for finding the certificate in the store.
		/// The search criteria are specified in the <see cref="Certificate.SearchAttribute"/> object.
		/// </param>
		/// <returns>
		/// A Certificate object, if the attempt was successful
		/// Null, otherwise.
		/// </returns>
		public static Certificate Get(string strStoreName, StoreLocation location, string strSearchData)
		{
			return Get(strStoreName, location, strSearchData, SearchAttribute.Subject);
		}

		/// <summary>
		/// Loads certificate from a certificate store.
		/// </summary>
		/// <param name="strStoreName">
		/// The name of the certificate store as a string.
		/// For the list of available store names see the header of WinCrypt.H
		/// </param>
		/// <param name="location">
		/// A <see cref="StoreLocation"/> sign that describes where the certificate store is located.
		/// </param>
		/// <param name="strSearchData">
		/// The search criteria data for finding the certificate in the store.
		/// The search criteria are specified in the <see cref="Certificate.SearchAttribute"/> object.
		/// </param>
		/// <param name="attr">
		/// Certificate attribute, which is used for searching.
		/// </param>
		/// <returns>
		/// A Certificate object, if the attempt was successful
		/// Null, otherwise.
		/// </returns>
		public static Certificate Get(string strStoreName, StoreLocation location, string strSearchData, SearchAttribute attr)
		{
			// If the search data is empty, ask for a certificate using UI
			if (strSearchData.Length == 0)return Get(strStoreName, location);

			//	Open the store
			X509Store store	= new X509Store(strStoreName, location);
			try
			{
				store.Open(OpenFlags.ReadOnly);

				// Fetch the certificate
				X509Certificate2Enumerator	e	= store.Certificates.GetEnumerator();
				while(e.MoveNext())
				{
					X509Certificate2	cert	= e.Current;
					bool	bFound							= false;
					switch(attr)
					{
						// Find by issuer name
						case SearchAttribute.Issuer:
						{
							// Issuer and serial number are also compared as exact, case-sensitive
							// strings in the formats X509Certificate2 reports.
							if (cert.Issuer == strSearchData)	bFound	= true;
						}
						break;

						// Find by certificate SN
						case SearchAttribute.SerialNumber:
						{
							if (cert.SerialNumber == strSearchData)	bFound	= true;
						}
						break;

						// Find by certificate subject name (common name attribute)
						case SearchAttribute.Subject:
						{
							// Subject matching is an exact string comparison against "CN=" plus
							// the search data. It only finds certificates whose subject consists
							// of a single CN attribute, such as those made by Create.
							if (cert.Subject == "CN=" + strSearchData)	bFound	= true;
						}
						break;
					}

					// The required certificate is found
					if (bFound)
					{
						// A clone is returned, so the result does not share its native object with
						// the store enumeration. The temporary wrapper resets the enumerated
						// certificate when it is disposed.
						using (Certificate result	= new Certificate(cert))
						{	return new Certificate(new X509Certificate2(result.Object));	}
					}
				}
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return null;
			}
			finally	{	store.Close();	}

			// No match
			return null;
		}

		/// <summary>
		/// Gets certificate using a standard UI certificate selection dialog.
		/// </summary>
		/// <param name="strStoreName">
		/// The name of the certificate store as a string.
		/// For the list of available store names see the header of WinCrypt.H
		/// </param>
		/// <param name="location">
		/// A <see cref="StoreLocation"/> sign that describes where the certificate store is located.
		/// </param>
		/// <param name="strCaption">
		/// Select certificate dialog caption.
		/// </param>
		/// <param name="strMessage">
		/// A message displaying in the dialog which asks to select the certificate.
		/// </param>
		/// <returns>
		/// A Certificate object, if the attempt was successful
		/// Null, otherwise.
		/// </returns>
		/// <remarks>
		/// Currently only localized names for system certificate stores are supported.
		/// See the header of WinCrypt.H for the list of possible names.
		/// </remarks>
		public static Certificate Get(string strStoreName, StoreLocation location, string strCaption, string strMessage)
		{
			X509Store store	= new X509Store(strStoreName, location);
			try
			{
				store.Open(OpenFlags.ReadOnly);
				X509Certificate2Collection	coll	= X509Certificate2UI.SelectFromCollection(store.Certificates, 
					strCaption, strMessage, X509SelectionFlag.SingleSelection);
				// With SingleSelection the dialog returns at most one certificate. A cancelled
				// dialog or an empty selection yields null.
				if (coll != null && coll.Count > 0)	return new Certificate(coll[0]);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}
				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
				return null;
			}
			finally
			{
				store.Close();
			}
			return null;
		}

		#endregion

		#region Usage

		/// <summary>
		/// Changes the one from the enumeration of search attributes.
		/// </summary>
		public enum SearchAttribute
		{	SerialNumber = 0, Subject = 1, Issuer = 2  }

		/// <summary>
		/// Displays the certificate using standard UI.
		/// </summary>
		public void Display()
		{
			if (m_Cert == null)	return;
			try
			{
				X509Certificate2UI.DisplayCertificate(m_Cert);
			}
			catch (Exception e)
			{
				if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
				{
					Trace.WriteLine(e.ToString());
					throw e;
				}

				ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
			}

		}

		/// <summary>
		/// Gets an asymmetric encryption implementation object, which use the certificate's public key.
		/// </summary>
		public Implementation	EncryptionImplementation
		{
			get
			{
				if (!IsValid)	return null;
				try
				{
					// The public key is exported through KeyService and loaded into a new
					// RSACryptoServiceProvider. The resulting Implementation therefore owns an
					// independent key object instead of the one held by the certificate.
					AsymmetricAlgorithm	key	= (AsymmetricAlgorithm)m_Cert.PublicKey.Key;
					byte[]		data	= KeyService.GenerateKey(key, false, true);
					key		= new RSACryptoServiceProvider();
					KeyService.LoadKey(key, data, true);
					Implementation	enc	= new Implementation();
					enc.Attach(key);
					return enc;
				}
				catch (Exception e)
				{
					if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
					{
						Trace.WriteLine(e.ToString());
						throw e;
					}
					ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
					return null;
				}
			}
		}

		/// <summary>
		/// Gets an asymmetric decryption implementation object, which use the certificate's private key.
		/// </summary>
		public Implementation	DecryptionImplementation
		{
			get
			{
				if (!IsValid)					return null;
				else if (!m_Cert.HasPrivateKey)	return null;

				try
				{
					// The private key is copied the same way. This only works when the key is
					// exportable, which the PFX loading path requests with
					// X509KeyStorageFlags.Exportable.
					AsymmetricAlgorithm	key	= (AsymmetricAlgorithm)m_Cert.PrivateKey;
					byte[]		data	= KeyService.GenerateKey(key, true, true);
					key		= new RSACryptoServiceProvider();
					KeyService.LoadKey(key, data, true);
					Implementation	dec	= new Implementation();
					dec.Attach(key);
					return dec;
				}
				catch (Exception e)
				{
					if (EVRIVIK.Security.Crypt.EncryptionImplementation.RethrowExceptions)
					{
						Trace.WriteLine(e.ToString());
						throw e;
					}
					ExceptionInstrumentation.Trace(e, ExceptionInstrumentation.TraceDetails.Full);
					return null;
				}
			}
		}
		#endregion

		#region Cleanup

		/// <summary>
		/// Clones the wrapper.
		/// </summary>
		/// <returns>
		/// The copy of the wrapper.
		/// </returns>
		public Certificate Clone()
		{
			Certificate	result	= new Certificate();
			if (m_Cert != null)
			{
				if (m_Cert.HasPrivateKey)
				{
					// Certificates with a private key are copied through PFX so the key travels
					// with them. Certificates without one are copied as plain X509 data. If the
					// export fails, Load receives null data and the clone stays empty or throws,
					// depending on RethrowExceptions.
					string	strPfxPassword	= Guid.NewGuid().ToString("N");
					byte[]	data	= ToBytes(strPfxPassword);
					result.Load(data, strPfxPassword);
				}
				else
				{
					byte[]	data	= ToBytes();
					result.Load(data);
				}
			}
			return result;
		}

		/// <summary>
		/// Frees the used resources.
		/// </summary>
		public void Reset()
		{
			if (m_Cert != null)
			{
				try
				{
				}
				catch (Exception)
				{
				}
				finally
				{
					// Reset releases the native certificate context held by the X509Certificate2
					// and then drops the reference, so the wrapper reports IsValid as false
					// afterwards.
					m_Cert.Reset();
					m_Cert = null;
				}
			}
		}

		/// <summary>
		/// Frees the used resources.
		/// </summary>
		public void Dispose()
		{
			// Disposing resets the wrapped certificate, which also affects any X509Certificate2
			// the caller passed to the constructor.
			Reset();
		}

		#endregion

		#region Win32 Extensions

		/// <summary>
		/// Class Win32 consists of all essential WinAPI objects
		/// defined in the original C-format header files.
		/// This class is used internally and is not supposed to be called by the user.
		/// </summary>
		public class Win32
		{
			#region WinBase.H

			/// <summary>
			/// A data structure, which encapsulates certificate name.
			/// The type of the name buffer depends on the encoding type, which passed
			/// together with this structure.
			/// </summary>
			public struct CERT_NAME_BLOB
			{
				/// <summary>
				/// The length of the name buffer.
				/// </summary>
				public int		cbData;
				/// <summary>
				/// The pointer to the name buffer.
				/// </summary>
				public IntPtr	pbData;
			};

			/// <summary>
			/// A data structure, which encapsulates a byte buffer.
			/// In .Net, memory, which is manipulated by the WinAPI, should be encapsulated by the DATA_BLOB structure.
			/// The pbData member of the structure is the pointer to the buffer and cbData is the length of the buffer.
			/// The buffer itself should be allocated in the system memory.
			/// Use marshalling for copying managed to the buffer.
			/// Free system memory after it is no longer needed,
			/// since the garbage collection does not trace the buffer.
			/// An example of using this structure can be found in the sources of this class.
			/// </summary>
			public struct CRYPT_DATA_BLOB
			{
				/// <summary>
				/// The length of the data buffer.
				/// </summary>
				public int		cbData;
				/// <summary>
				/// Pointer to the data buffer, which is allocated in the system memory.
				/// </summary>
				public IntPtr	pbData;
			};
			/// <summary>
			/// A data structure, which encapsulates certificate's provider information.
			/// </summary>
			public struct CRYPT_KEY_PROV_INFO
			{
				/// <summary>
				/// The field order and types follow the native CRYPT_KEY_PROV_INFO layout, and the
				/// strings are marshalled as wide strings.
				/// </summary>
				[MarshalAs(UnmanagedType.LPWStr)]
				public String	pwszContainerName;
				[MarshalAs(UnmanagedType.LPWStr)]
				public String	pwszProvName;
				public uint		dwProvType;
				public uint		dwFlags;
				public uint		cProvParam;		// DWORD
				public IntPtr	rgProvParam;	// PCRYPT_KEY_PROV_PARAM
				public uint		dwKeySpec;
			};
			/// <summary>
			/// A data structure, which encapsulates date and time.
			/// </summary>
			public struct SYSTEMTIME
			{
				/// <summary>
				/// The field order must match the native SYSTEMTIME layout, because the structure
				/// is passed by reference to CryptoAPI.
				/// </summary>
				public UInt16	wYear;
				public UInt16	wMonth;
				public UInt16	wDayOfWeek;
				public UInt16	wDay;
				public UInt16	wHour;
				public UInt16	wMinute;
				public UInt16	wSecond;
				public UInt16	wMilliseconds;
			};
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const uint		CRYPT_USER_KEYSET				= 0;
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const uint		CRYPT_NEWKEYSET			= 8;
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const uint		CRYPT_MACHINE_KEYSET		= 32;
			/// <summary>
			/// Constants used for CryptGenKey()
			/// </summary>
			public const uint		CRYPT_EXPORTABLE				= 0x00000001;
			/// <summary>
			/// Constants used for CryptGenKey()
			/// </summary>
			public const uint		AT_KEYEXCHANGE			= 1;
			/// <summary>
			/// Constants used for CryptGenKey()
			/// </summary>
			public const uint		AT_SIGNATURE				= 2;
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const string		MS_DEF_PROV				= "Microsoft Base Cryptographic Provider v1.0";
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const string		MS_STRONG_PROV			= "Microsoft Strong Cryptographic Provider";
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const string		MS_ENHANCED_PROV			= "Microsoft Enhanced Cryptographic Provider v1.0";
			/// <summary>
			/// Constants used for CryptAcquireContext()
			/// </summary>
			public const uint		PROV_RSA_FULL			= 1;
			/// <summary>
			/// Constants used for CertCreateSelfSignCertificate()
			/// </summary>
			public const uint		CERT_CREATE_SELFSIGN_NO_SIGN	= 1;
			/// <summary>
			/// Constants used for CertStrToName()
			/// </summary>
			public const uint		X509_ASN_ENCODING			= 0x00000001;
			/// <summary>
			/// Constants used for CertStrToName()
			/// </summary>
			public const uint		CERT_X500_NAME_STR		= 3;
			/// <summary>
			/// Constants used for CertSetCertificateContextProperty()
			/// </summary>
			public const uint		CERT_KEY_PROV_INFO_PROP_ID	= 2;
			/// <summary>
			/// Constants used for CertAddCertificateContextToStore()
			/// </summary>
			public const uint		CERT_STORE_ADD_REPLACE_EXISTING	= 3;

			#endregion

			#region Win32 API

			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("Advapi32.dll. ", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public static extern bool CryptAcquireContext(ref IntPtr phProv, 
				  [MarshalAs(UnmanagedType.LPStr)] String pszContainer, [MarshalAs(UnmanagedType.LPStr)] String pszProvider, 
				  uint dwProvType, uint dwFlags); 
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("Advapi32.dll. ", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public static extern bool CryptGenKey(IntPtr hProv, uint Algid, uint dwFlags, ref IntPtr phKey);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("Advapi32.dll. ", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public static extern bool CryptReleaseContext (IntPtr hProv, uint dwFlags);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("Advapi32.dll. ", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public static extern bool CryptDestroyKey(IntPtr hKey);

			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static IntPtr CertCreateSelfSignCertificate(IntPtr hProv, ref CERT_NAME_BLOB pSubjectIssuerBlob,
				  uint dwFlagsm, IntPtr pKeyProvInfo, IntPtr pSignatureAlgorithm, IntPtr pStartTime,
				  ref SYSTEMTIME pEndTime, IntPtr other);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static bool CertStrToName(uint dwCertEncodingType, string pszX500,
				uint dwStrType, IntPtr pvReserved, [In, Out] byte[] pbEncoded,
				ref uint pcbEncoded, IntPtr other);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static bool CertSetCertificateContextProperty(IntPtr hCert, uint dwPropId,
				  uint dwFlags, ref CRYPT_KEY_PROV_INFO pvData);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static bool CertFreeCertificateContext(IntPtr hCertStore);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static bool CertAddCertificateContextToStore(IntPtr hCertStore,
				  IntPtr pCertContext, uint dwAddDisposition, IntPtr other);
			/// <summary>
			/// Certificate management function which are defined by WinAPI
			/// </summary>
			[DllImport("crypt32.dll", 
				 CallingConvention=CallingConvention.Winapi, SetLastError=true)]
			public extern static IntPtr PFXImportCertStore(ref CRYPT_DATA_BLOB pBlob,
				  [MarshalAs(UnmanagedType.LPWStr)] string pwszPassword, uint dwFlags);

			#endregion
		}
		#endregion
	}
}
