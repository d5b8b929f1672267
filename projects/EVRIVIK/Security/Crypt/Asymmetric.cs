namespace EVRIVIK.Security.Crypt {

	using System;
	using System.IO;
	using System.Text;
	using System.Security.Cryptography;

	using EVRIVIK.Common;
	using EVRIVIK.IO;

	/// <summary>
	/// Specialized class for encrypting/decrypting small amount of data
	/// using assymetric algorithm such as RSA
	/// </summary>
	/// <remarks>
	/// http://msdn.microsoft.com/msdnmag/issues/04/02/NETSecurity/default.aspx
	/// </remarks>
	public class Asymmetric {

		/// <summary>
		/// Default encoding for operations with plain text
		/// Encryption operates with byte[] and for plain text encoding must
		/// be specified.
		/// </summary>
		public static Encoding EncodingForPlainEncryptionCalls = Encoding.UTF8;

		/// <summary>
		/// Encrypts the data
		/// </summary>
		public static byte[] Encrypt( RSACryptoServiceProvider rsa, byte[] buffer ) {
			// Attempt to Encrypt the Data
			return rsa.Encrypt( buffer, false );
		}

		/// <summary>
		/// Decrypt the data.
		/// </summary>
		public static byte[] Decrypt( RSACryptoServiceProvider rsa, byte[] buffer ) {
			// Attempt to Decrypt the Data
			return rsa.Decrypt( buffer, false );
		}

		/// <summary>
		/// Encrypt a string using an RSA key container
		/// and returns base64-encoded data
		/// </summary>
		public static string Encrypt( RSACryptoServiceProvider rsa, string data ) {
			// encode string to bytes
			byte[] buffer = TextIO.BytesFromString( data, EncodingForPlainEncryptionCalls );

			return Base64.BufferToString(
				Encrypt( rsa, buffer )
			);
		}

		/// <summary>
		/// Decrypt use an RSA key container
		/// </summary>
		public static string Decrypt( RSACryptoServiceProvider rsa, string data ) {
			// get bytes from Base64-encoded data
			byte[] buffer = Base64.StringToBuffer( data );

			// decrypt bytes
			buffer = Decrypt( rsa, buffer );

			// encode as a string
			return TextIO.StringFromBytes( buffer, EncodingForPlainEncryptionCalls );
		}

		/// <summary>
		/// Encrypt data using RSACryptoServiceProvider and public key
		/// </summary>
		public static byte[] Encrypt(
			byte[] data,
			byte[] publicKey
		) {
			// Initialize the Key
			using( RSACryptoServiceProvider rsa = new RSACryptoServiceProvider() ) {
				// Load the Public Key
				Asymmetric.KeyService.LoadKey( rsa, publicKey, false );

				return Encrypt( rsa, data );
			}
		}

		/// <summary>
		/// Decrypt a string using RSACryptoServiceProvider and key
		/// </summary>
		public static byte[] Decrypt(
			byte[] data,
			byte[] privateKey
		) {
			// Initialize the Key
			using( RSACryptoServiceProvider rsa = new RSACryptoServiceProvider() ) {
				// Load the Private Key
				Asymmetric.KeyService.LoadKey( rsa, privateKey, false );

				return Decrypt( rsa, data );
			}
		}

		/// <summary>
		/// Encrypt a string using RSACryptoServiceProvider and key
		/// </summary>
		public static string Encrypt(
			string strText,
			byte[] publicKey
		) {
			// Initialize the Key
			using( RSACryptoServiceProvider rsa = new RSACryptoServiceProvider() ) {
				// Load the Public Key
				Asymmetric.KeyService.LoadKey( rsa, publicKey, false );

				return Encrypt( rsa, strText );
			}
		}

		/// <summary>
		/// Decrypt a string using RSACryptoServiceProvider and key
		/// </summary>
		public static string Decrypt(
			string strText,
			byte[] privateKey
		) {
			// Initialize the Key
			using( RSACryptoServiceProvider rsa = new RSACryptoServiceProvider() ) {
				// Load the Private Key
				Asymmetric.KeyService.LoadKey( rsa, privateKey, false );

				return Decrypt( rsa, strText );
			}
		}

		/// <summary>
		/// Service class for managing RSA keys
		/// </summary>
		public class KeyService {

			/// <summary>
			/// Generate the key that was previously created
			/// </summary>
			public static byte[] GenerateKey(
				AsymmetricAlgorithm rsa,
				bool bPrivate,
				bool bBase64
			) {
				// Generate the Key XML
				string strKey = rsa.ToXmlString( bPrivate );

				// convert to bytes
				byte[] buffer = TextIO.BytesFromString( strKey );

				if( bBase64 ) {
					// inplace Base64-transform the key
					buffer = TextIO.BytesFromString( Base64.EncryptToString( buffer ) );
				}

				return buffer;
			}

			/// <summary>
			/// Generate key pair of provided size
			/// for the specified Asymmetric algorithm provider
			/// </summary>
			public static void GenerateKeyPair(
				AsymmetricAlgorithm rsa,
				bool bBase64,
				out byte[] keyPublic,
				out byte[] keyPrivate
			) {
				keyPublic = GenerateKey(
					rsa,
					false,
					bBase64
				);

				keyPrivate = GenerateKey(
					rsa,
					true,
					bBase64
				);
			}

			/// <summary>
			/// Generate an unique key pair for RSA
			/// </summary>
			public static void GenerateKeyPair(
				bool bBase64,
				out byte[] keyPublic,
				out byte[] keyPrivate
			) {
				// create keys
				using( RSA rsa = RSA.Create() ) {
					GenerateKeyPair( rsa, bBase64, out keyPublic, out keyPrivate );
				}
			}

			/// <summary>
			/// Creates an RSA key of the specified size and
			/// writes the XML for the key, true if private part is included
			/// to the specified file
			/// </summary>
			public static void SaveKey(
				AsymmetricAlgorithm rsa,
				string strFileName,
				bool bPrivate,
				bool bBase64
			) {
				byte[] keyData = GenerateKey( rsa, bPrivate, bBase64 );

				// write it to the file
				BinaryIO.WriteFile( strFileName, keyData );
			}

			/// <summary>
			/// Creates an RSA key of the specified size and
			/// writes the XML for the key, true if private part is included
			/// to the specified stream
			/// </summary>
			public static void SaveKey(
				AsymmetricAlgorithm rsa,
				Stream outStream,
				bool bPrivate,
				bool bBase64
			) {
				byte[] keyData = GenerateKey( rsa, bPrivate, bBase64 );

				// write it to the stream
				BinaryIO.WriteStream( outStream, keyData );
			}

			/// <summary>
			/// Load the key from a file
			/// </summary>
			public static void LoadKey( AsymmetricAlgorithm rsa, string strFileName, bool bbase64 ) {

				// get the Key XML
				byte[] buffer = BinaryIO.ReadFile( strFileName );

				LoadKey( rsa, buffer, bbase64 );
			}

			/// <summary>
			/// Load an RSA key to Import from the specified stream
			/// </summary>
			public static void LoadKey( AsymmetricAlgorithm rsa, Stream inStream, bool bbase64 ) {

				// get the Key XML
				byte[] buffer = BinaryIO.ReadStream( inStream );

				LoadKey( rsa, buffer, bbase64 );
			}

			/// <summary>
			/// Load an RSA key to Import from the specified array of bytes
			/// </summary>
			public static void LoadKey( AsymmetricAlgorithm rsa, byte[] keyData, bool bBase64 ) {
				if ( bBase64 ) {
					// Decode
					keyData = Base64.Decrypt( keyData );
				}

				// convert to string
				string strKey = TextIO.StringFromBytes( keyData );

				// load the key
				rsa.FromXmlString( strKey );
			}


			/// <summary>
			/// Set the RSA provider to use Machine-level keys.
			/// </summary>
			public static void UseMachineKeySet() {
				RSACryptoServiceProvider.UseMachineKeyStore = true;
			}

		}

		/// <summary>
		/// Implements an asymmetric encryption provider
		/// </summary>
		public class Implementation : EncryptionImplementation {
			AsymmetricAlgorithm m_RSA;
			bool m_bOwner;

			/// <summary>
			/// public ctor
			/// </summary>
			public Implementation() {
				m_RSA = new RSACryptoServiceProvider();
				m_bOwner = true;
			}

			/// <summary>
			/// Attach an existing provider to use
			/// we take ownership of this provider
			/// when this instance is reset or disposed,
			/// the attached provider will be destroyed
			/// </summary>
			public void Attach( AsymmetricAlgorithm rsa ) {
				Attach( rsa, true );
			}

			/// <summary>
			/// Attach an existing provider to use
			/// if bTakeOwnership flag is set
			/// we take ownership of this provider
			/// when this instance is reset or disposed,
			/// the attached provider will be destroyed
			/// </summary>
			public void Attach( AsymmetricAlgorithm rsa, bool bTakeOwnership ) {
				Reset();

				m_RSA = rsa;
				m_bOwner = bTakeOwnership;
			}

			/// <summary>
			/// Detach the provider
			/// </summary>
			public AsymmetricAlgorithm Detach() {
				AsymmetricAlgorithm rsa = m_RSA;
				m_RSA = null;

				m_bOwner = false;

				return rsa;
			}

			/// <summary>
			/// Access to the underlying algorithm
			/// </summary>
			public AsymmetricAlgorithm Algorithm {
				get { return m_RSA; }
			}

			/// <summary>
			/// Load the key.
			/// Key could be obtained as a text or binary file
			/// configuration file section etc.
			/// Try to figure out whether we have
			/// XML key representation in a string or a base64-encoded
			/// data array.
			/// </summary>
			public void Load( string key ) {
				if ( m_RSA == null )
					return;

				KeyService.LoadKey( m_RSA, TextIO.BytesFromString( key ), true );
			}

			/// <summary>
			/// Load the key from the binary source
			/// </summary>
			public void Load( byte[] key ) {
				if ( m_RSA == null )
					return;

				KeyService.LoadKey( m_RSA, key, false );
			}

			/// <summary>
			/// Reset the status of the instance of RSA provider
			/// </summary>
			void Reset() {
				if ( m_RSA != null ) {
					if ( m_bOwner ) {
						try {
							m_RSA.Clear();
							IDisposable x = m_RSA;
							if ( x != null ) x.Dispose();
						}
						catch {
						}
					}
					m_bOwner = false;
					m_RSA = null;
				}
			}

			/// <summary>
			/// release resources
			/// </summary>
			public override void Dispose() {
				Reset();
				base.Dispose();
			}

			protected override byte[] ExecuteEncrypt( ArraySegment<byte> data ) {
				if ( m_RSA == null )
					throw new EncryptionImplementation.ImplementationException( "Use of uninitialized RSA provider" );

				if( !(m_RSA is RSACryptoServiceProvider) )
					throw new EncryptionImplementation.ImplementationException( "Only RSA algorithm could be used for data encryption", m_RSA.GetType().FullName );

				return Asymmetric.Encrypt( ((RSACryptoServiceProvider)m_RSA), data.FromSegment( true ) );
			}
			protected override byte[] ExecuteDecrypt( ArraySegment<byte> data ) {
				if ( m_RSA == null )
					throw new EncryptionImplementation.ImplementationException( "Use of uninitialized RSA provider" );

				if( ! (m_RSA is RSACryptoServiceProvider) )
					throw new EncryptionImplementation.ImplementationException( "Only RSA algorithm could be used for data decryption", m_RSA.GetType().FullName );

				return Asymmetric.Decrypt( ((RSACryptoServiceProvider)m_RSA), data.FromSegment( true ) );
			}

		}
	}
}
