/*
 * Builds, stores and uses symmetric ciphers from the .NET SymmetricAlgorithm family. A Method
 * value picks the algorithm type, and secrets come either from the algorithm's own generator or
 * from RFC 2898 derivation. The generic Encrypt/Decrypt helpers run bytes through a CryptoStream.
 * Key material travels as a token: an XML element with method, size, mode and padding attributes
 * plus iv and key children, each Base64 text optionally wrapped with an RSA key, then passed
 * through ReOrder and Base64. LoadImplementation reads such a token back into a
 * DeterministicEncryption (stored IV) or a NonDeterministicEncryption (fresh IV per call, prefixed
 * to the output); the embedded helpers load a token resource for every call, and NullEncryption is
 * a pass-through variant that only tags data with marker bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Text;

using EVRIVIK.Common;
using EVRIVIK.IO;
using EVRIVIK.Reflection;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.Security.Crypt
{
    /// <summary>
    /// Static entry point: nested Implementation classes hold a per-instance algorithm, while the
    /// static members either build those instances or run one-off operations on a caller-supplied
    /// SymmetricAlgorithm.
    /// </summary>
    public class Symmetric
    {
        /// <summary>
        /// Each value carries its concrete SymmetricAlgorithm type as its Tag, and GetAlgorithm
        /// constructs that type through its parameterless constructor, so a new value needs such a
        /// Tag. The value's name is also what a token's method attribute holds and what ReadToken
        /// parses back.
        /// </summary>
        [EnumElement.UseDisplayName]
        public enum Method
        {
            [EnumElement.DisplayName("Rijndeal/AES")]
            [EnumElement.Tag(typeof(System.Security.Cryptography.RijndaelManaged))]
            AES,
            [EnumElement.Tag(typeof(DESCryptoServiceProvider))]
            DES,
            [EnumElement.Tag(typeof(RC2CryptoServiceProvider))]
            RC2,
            [EnumElement.Tag(typeof(TripleDESCryptoServiceProvider))]
            TripleDES
        }

        #region properties
        /// <summary>
        /// Turns string inputs into bytes, and decrypted bytes back into strings, in every generic
        /// Encrypt/Decrypt call and in the embedded implementations. It is a mutable static, so a
        /// string must be decrypted under the same encoding it was encrypted with.
        /// </summary>
        public static Encoding EncodingForPlainEncryptionCalls = Encoding.UTF8;
        /// <summary>
        /// Shared pass-through instance; NullEncryption explains how its encrypt and decrypt
        /// relate.
        /// </summary>
        public static readonly NullEncryption NOP = new NullEncryption();
        #endregion

        #region Key/IV generation
        /// <summary>
        /// Fills both outputs from the algorithm's own generators, so the algorithm is left holding
        /// the returned IV and key. KeySize must be set beforehand, because GenerateKey sizes the
        /// key from it.
        /// </summary>
        public static void GenerateRandomSecrets(SymmetricAlgorithm algo, out byte[] bytesIV, out byte[] bytesSecret)
        {
            algo.GenerateIV();
            algo.GenerateKey();
            bytesIV = algo.IV;
            bytesSecret = algo.Key;
            // ecample: where from the random cypher comes from : http://csrc.nist.gov/groups/STM/cmvp/documents/140-1/140sp/140sp1515.pdf
        }
        /// <summary>
        /// Like GenerateRandomSecrets, but only the key is replaced; the algorithm's IV is left as
        /// it was.
        /// </summary>
        public static byte[] GenerateRandomSecret(SymmetricAlgorithm algo)
        {
            algo.GenerateKey();
            return algo.Key;
        }

		/// <summary>
		/// Runs the full derivation and keeps only the key; the IV computed from the salt is
		/// discarded.
		/// </summary>
		public static byte[] GenerateRFC2898Secret(SymmetricAlgorithm algo, string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod = null)
		{
			byte[] keyIV, keyBytes;
			GenerateRFC2898Secrets(algo, saltPhrase, passPhrase, noIterations, hashMethod, out keyIV, out keyBytes);
			return keyBytes;
		}
        /// <summary>
        /// Derivation with the default hash of Rfc2898DeriveBytes.
        /// </summary>
        public static void GenerateRFC2898Secrets(SymmetricAlgorithm algo, string saltPhrase, string passPhrase, int noIterations, out byte[] bytesIV, out byte[] bytesSecret)
        {
            GenerateRFC2898Secrets(algo, saltPhrase, passPhrase, noIterations, null, out bytesIV, out bytesSecret);
        }
		/// <summary>
		/// Derives the key with RFC 2898 and copies the IV straight from the leading salt bytes, so
		/// the same salt and password always give the same IV and key. Example: AES with 128-bit
		/// blocks and a 256-bit key needs a salt of at least 16 UTF-8 bytes; the IV is those first
		/// 16 bytes and the key is 32 derived bytes. The algorithm itself is not modified.
		/// </summary>
		public static void GenerateRFC2898Secrets(SymmetricAlgorithm algo, string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod, out byte[] bytesIV, out byte[] bytesSecret)
        {
            //The salt bytes must be at least 8 bytes.
            //The password must be at least 8 characters long.
            //http://msdn.microsoft.com/en-us/library/system.security.cryptography.rfc2898derivebytes.aspx

            byte[] saltBytes = TextIO.BytesFromString(saltPhrase, Encoding.UTF8);
            byte[] passwordBytes = TextIO.BytesFromString(passPhrase, Encoding.UTF8);
            // The salt must cover one whole block because the IV is copied from it below; with a
            // shorter salt the Array.Copy would fail.
            if (saltBytes.Length < algo.BlockSize / 8) throw new ArgumentException("Salt phrase has to be as large as a block size");

			Rfc2898DeriveBytes? keyGenerator = null;
			// A specific hash is chosen only when one is given and the At472 framework check
			// passes. The HashAlgorithmName type and the four-argument constructor are found by
			// reflection, and the hash's name must match a public static property of
			// HashAlgorithmName, or an ArgumentException is thrown.
			if (hashMethod.HasValue && ContextInstrumentation.TargetFrameworkInfo.At472)
			{
				Type? hashAlgNameType = Type.GetType("System.Security.Cryptography.HashAlgorithmName");
				if (hashAlgNameType != null)
				{
					PropertyInfo? hashProp = hashAlgNameType.GetProperty(hashMethod.Value.ToString(), BindingFlags.Static | BindingFlags.Public);
					if (hashProp == null)
					{
						throw new ArgumentException("Attempt using invalid hash algorithm");
					}
					ConstructorInfo? ctor = typeof(Rfc2898DeriveBytes).GetConstructor(new Type[] { typeof(byte[]), typeof(byte[]), typeof(int), hashAlgNameType });
					if (ctor != null)
					{
						keyGenerator = ctor.Invoke(new object[] { passwordBytes, saltBytes, noIterations, hashProp.GetValue(null, null) }) as Rfc2898DeriveBytes;
					}
				}
			}
			// Fallback when no hash was asked for, the framework check failed or the reflected
			// constructor was not found: the three-argument constructor with its default hash.
			if (keyGenerator == null)
			{
				keyGenerator = new Rfc2898DeriveBytes(passwordBytes, saltBytes, noIterations);
			}

			// The IV is one block long, e.g. 128 bits / 8 = 16 bytes for AES.
			bytesIV = new byte[algo.BlockSize / 8];
			Array.Copy(saltBytes, bytesIV, bytesIV.Length);

			// The key length follows the algorithm's KeySize, e.g. 192 / 8 = 24 bytes; callers
			// install the results with InitializeAlgorithm or pass them to a token.
			bytesSecret = keyGenerator.GetBytes(algo.KeySize / 8);

		}

		/// <summary>
		/// A null IV leaves the algorithm's current IV in place, which is how
		/// NonDeterministicEncryption sets only its key; the Key setter accepts only lengths the
		/// algorithm allows.
		/// </summary>
		public static void InitializeAlgorithm(SymmetricAlgorithm algo, byte[]? bytesIV, byte[] bytesSecret)
        {
            if (bytesIV != null) algo.IV = bytesIV;
            algo.Key = bytesSecret;
        }

        /// <summary>
        /// Returns noBytes random bytes. When rng is null a provider is created for this call;
        /// IVSupplier passes its own long-lived one instead.
        /// </summary>
        public static byte[] GenerateRandomBuffer(System.Security.Cryptography.RNGCryptoServiceProvider? rng, int noBytes)
        {
            rng = rng ?? new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] bx = new byte[noBytes];
            rng.GetBytes(bx);
            return bx;
        }
        #endregion

        #region key encryption BASE64
        /// <summary>
        /// Wraps a secret for storage: it is encrypted with the public key when one is given,
        /// otherwise only Base64-encoded. DecryptKey must then be given the matching private key,
        /// or null, accordingly.
        /// </summary>
        public static string EncryptKey(byte[] secret, byte[]? publicKey)
        {
            if (publicKey != null) secret = Asymmetric.Encrypt(secret, publicKey);
            return Base64.BufferToString(secret);
        }
        /// <summary>
        /// Inverse of the byte[] EncryptKey: Base64-decodes, then decrypts with the private key
        /// when one is given.
        /// </summary>
        public static byte[] DecryptKey(string secret, byte[]? privateKey)
        {
            byte[] ax = Base64.StringToBuffer(secret);
            if (privateKey == null) return ax;
            return Asymmetric.Decrypt(ax, privateKey);
        }
        #endregion

        #region key encryption RSA
        /// <summary>
        /// RSA-object variant used by PrepareToken and ReEncryptToken. A null implementation stores
        /// the secret Base64-only, and an encryption failure propagates to the caller.
        /// </summary>
        public static string EncryptKey(byte[] secret, Asymmetric.Implementation? implRSA)
        {
            if (implRSA != null)
            {
                byte[] a2 = secret;
                try
                {
                    secret = implRSA.Encrypt(a2);
                }
                catch
                {
                    // a key the RSA provider cannot encrypt is not written to the token in the clear
                    throw;
                }
            }
            return Base64.BufferToString(secret);
        }
        /// <summary>
        /// Base64-decodes, then decrypts with the given RSA object; when decryption throws, the raw
        /// decoded bytes are returned instead, so a secret stored without RSA wrapping still loads.
        /// </summary>
        public static byte[] DecryptKey(string secret, Asymmetric.Implementation? implRSA)
        {
            byte[] ax = Base64.StringToBuffer(secret);
            if (implRSA == null) return ax;
            try
            {
                return implRSA.Decrypt(ax);
            }
            catch
            {
                // the original algorithms were using 248 size key for symmetric purposes which doesn't fit CBC<->OAEP
                return ax;
            }
        }
        #endregion

        #region algo
        /// <summary>
        /// Expands the algorithm's LegalKeySizes ranges into every single size in bits. Example: a
        /// range with Min 128, Max 256 and Skip 64 gives 128, 192, 256. A zero SkipSize is stepped
        /// by 1, so a single-size range such as Min 64, Max 64 yields one value instead of looping
        /// forever.
        /// </summary>
        public static int[] GetKeySizes(Method method)
        {
            SymmetricAlgorithm algo = GetAlgorithm(method);
            KeySizes[] sizes = algo.LegalKeySizes;
            ArrayList arr = new ArrayList();

            for (int czi = 0; czi < sizes.Length; czi++)
            {
                for (int size = sizes[czi].MinSize; size <= sizes[czi].MaxSize; size += sizes[czi].SkipSize == 0 ? 1 : sizes[czi].SkipSize)
                    arr.Add(size);
            }
            int[] retVal = new int[arr.Count];
            for (int czi = 0; czi < arr.Count; czi++)
            {
                retVal[czi] = (int)arr[czi];
            }
            return retVal;
        }

        /// <summary>
        /// Creates a fresh instance of the type tagged on the enum value through its parameterless
        /// constructor; each caller gets its own object and is responsible for disposing it.
        /// </summary>
        public static SymmetricAlgorithm GetAlgorithm(Method method)
        {
            Type tp = (Type)EnumElement.ToEnumElement(method).Tag;
            ConstructorInfo ctor = tp.GetConstructor(new Type[0]);
            return (SymmetricAlgorithm)ctor.Invoke(new object[0]);
        }
        /// <summary>
        /// A size outside LegalKeySizes makes the KeySize setter throw; GetKeySizes lists the
        /// accepted sizes.
        /// </summary>
        public static SymmetricAlgorithm GetAlgorithm(Method method, int keySize)
        {
            SymmetricAlgorithm algo = GetAlgorithm(method);
            algo.KeySize = keySize;
            return algo;
        }
        /// <summary>
        /// Builds the fully configured algorithm used by Implementation and by the token
        /// generators.
        /// </summary>
        public static SymmetricAlgorithm GetAlgorithm(Method method, int keySize, CipherMode mode, PaddingMode padding)
        {
            SymmetricAlgorithm algo = GetAlgorithm(method, keySize);
            algo.Mode = mode;
            algo.Padding = padding;
            return algo;
        }
        #endregion

        #region streaming encryption
        /// <summary>
        /// Pushes the input through the transform into memory and returns the result.
        /// FlushFinalBlock must come before ToArray, or the last padded block would be missing. A
        /// length of -1 means everything from start to the end, e.g. a 10-byte input with start 4
        /// writes 6 bytes. ToArray still works after Close, because MemoryStream keeps its buffer.
        /// </summary>
        private static byte[] Encrypt(ICryptoTransform encryptor, byte[] input, int start = 0, int length = -1)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(input, start, length != -1 ? length : input.Length - start);
                    csEncrypt.FlushFinalBlock();
                    csEncrypt.Clear();
                    csEncrypt.Close();
                    return msEncrypt.ToArray();
                }
            }
        }

        /// <summary>
        /// Same pipeline as Encrypt, run with a decryptor. FlushFinalBlock is where padding is
        /// checked and stripped, so a wrong key or damaged input can throw CryptographicException
        /// here.
        /// </summary>
        private static byte[] Decrypt(ICryptoTransform decryptor, byte[] input, int start = 0, int length = -1)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, decryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(input, start, length != -1 ? length : input.Length - start);
                    csEncrypt.FlushFinalBlock();
                    csEncrypt.Clear();
                    csEncrypt.Close();
                    return msEncrypt.ToArray();
                }
            }
        }
        #endregion

        #region encryption
        /// <summary>
        /// Same type in and out; the two-type overload does the work.
        /// </summary>
        public static T? Encrypt<T>(SymmetricAlgorithm algo, T? src, ICryptoTransform? enc = null)
        {
            return Encrypt<T, T>(algo, src, enc);
        }
        /// <summary>
        /// Null input, an empty string, and input that converts to no bytes all return default
        /// rather than an empty ciphertext. EncryptionImplementation converts the input and shapes
        /// the output, using EncodingForPlainEncryptionCalls for strings. A transform passed in is
        /// used as is and not disposed here, so cached transforms can be reused; one created here
        /// from algo's key and IV is disposed in the finally block.
        /// </summary>
        public static TEnc? Encrypt<TData, TEnc>(SymmetricAlgorithm algo, TData? src, ICryptoTransform? enc = null)
        {
            if (src == null) return default(TEnc);
            if (src is string && src.ToString()!.IsNullOrEmpty()) return default(TEnc);
            ArraySegment<byte> bytes = EncryptionImplementation.PrepareInputForEncryption(src, EncodingForPlainEncryptionCalls);
            if (bytes.IsNullOrEmpty()) return default(TEnc);

            bool bDispose = (enc == null);
            enc = enc ?? algo.CreateEncryptor();
            try
            {
                byte[] bx = Encrypt(enc, bytes.Array!, bytes.Offset, bytes.Count);
                return EncryptionImplementation.PrepareEncryptionOutput<TEnc>(bx)!;
            }
            finally
            {
                if (bDispose) enc.Dispose();
            }
        }

        public static T? Decrypt<T>(SymmetricAlgorithm algo, T? src, ICryptoTransform? dec = null)
        {
            return Decrypt<T, T>(algo, src, dec);
        }
        /// <summary>
        /// Mirror of the encrypting overload: the same empty-input shortcuts apply, and when a
        /// transform is passed in it stays owned by the caller.
        /// </summary>
        public static TData? Decrypt<TEnc, TData>(SymmetricAlgorithm algo, TEnc? src, ICryptoTransform? dec = null)
        {
            if (src == null) return default(TData);
            if (src is string && src.ToString()!.IsNullOrEmpty()) return default(TData);
            ArraySegment<byte> bytes = EncryptionImplementation.PrepareInputForDecryption(src, EncodingForPlainEncryptionCalls);
            if (bytes.IsNullOrEmpty()) return default(TData);

            bool bDispose = (dec == null);
            dec = dec ?? algo.CreateDecryptor();
            try
            {
                byte[] bx = Decrypt(dec, bytes.Array!, bytes.Offset, bytes.Count);
                return EncryptionImplementation.PrepareDecryptionOutput<TData>(bx, EncodingForPlainEncryptionCalls)!;
            }
            finally
            {
                if (bDispose) dec.Dispose();
            }
        }
        #endregion

        #region encryption static helpers
        /// <summary>
        /// Uses the algorithm's current key with an explicit IV; NonDeterministicEncryption takes
        /// this path with a fresh IV on every call.
        /// </summary>
        public static T? Encrypt<T>(SymmetricAlgorithm algo, T? src, byte[] iv)
        {
            return Encrypt<T, T>(algo, src, iv);
        }
        public static TEnc? Encrypt<TData, TEnc>(SymmetricAlgorithm algo, TData? src, byte[] iv)
        {
            return Encrypt<TData, TEnc>(algo, src, algo.Key, iv);
        }

        public static T? Encrypt<T>(SymmetricAlgorithm algo, T? src, byte[] key, byte[] iv)
        {
            return Encrypt<T, T>(algo, src, key, iv);
        }
        /// <summary>
        /// Creates a one-shot encryptor for the given key and IV, leaving the algorithm's Key and
        /// IV properties untouched, and disposes it after the call.
        /// </summary>
        public static TEnc? Encrypt<TData, TEnc>(SymmetricAlgorithm algo, TData? src, byte[] key, byte[] iv)
        {
            if (src == null) return default(TEnc);
            if (src is string && src.ToString()!.IsNullOrEmpty()) return default(TEnc);
            ArraySegment<byte> bytes = EncryptionImplementation.PrepareInputForEncryption(src, EncodingForPlainEncryptionCalls);
            if (bytes.IsNullOrEmpty()) return default(TEnc);

            using (ICryptoTransform encryptor = algo.CreateEncryptor(key, iv))
            {
                byte[] bx = Encrypt(encryptor, bytes.Array!, bytes.Offset, bytes.Count);
                return EncryptionImplementation.PrepareEncryptionOutput<TEnc>(bx)!;
            }
        }

        public static T? Decrypt<T>(SymmetricAlgorithm algo, T? src, byte[] iv)
        {
            return Decrypt<T, T>(algo, src, iv);
        }
        public static TData? Decrypt<TEnc, TData>(SymmetricAlgorithm algo, TEnc? src, byte[] iv)
        {
            return Decrypt<TEnc, TData>(algo, src, algo.Key, iv);
        }

        public static T? Decrypt<T>(SymmetricAlgorithm algo, T? src, byte[] key, byte[] iv)
        {
            return Decrypt<T, T>(algo, src, key, iv);
        }
        /// <summary>
        /// Decrypting counterpart with a one-shot decryptor; the key and IV must be those used to
        /// encrypt.
        /// </summary>
        public static TData? Decrypt<TEnc, TData>(SymmetricAlgorithm algo, TEnc? src, byte[] key, byte[] iv)
        {
            if (src == null) return default(TData);
            if (src is string && src.ToString()!.IsNullOrEmpty()) return default(TData);
            ArraySegment<byte> bytes = EncryptionImplementation.PrepareInputForDecryption(src, EncodingForPlainEncryptionCalls);
            if (bytes.IsNullOrEmpty()) return default(TData);

            using (ICryptoTransform decryptor = algo.CreateDecryptor(key, iv))
            {
                byte[] bx = Decrypt(decryptor, bytes.Array!, bytes.Offset, bytes.Count);
                return EncryptionImplementation.PrepareDecryptionOutput<TData>(bx, EncodingForPlainEncryptionCalls)!;
            }
        }
        #endregion

        #region implementation token
		/// <summary>
		/// Older overloads: CBC with PKCS7 padding and a deterministic token, so both a random IV
		/// and key are stored.
		/// </summary>
		[Obsolete]
		public static string GenerateImplementationToken(Method method, int bits, byte[] publicKey)
		{
			return GenerateImplementationToken(method, bits, CipherMode.CBC, PaddingMode.PKCS7, true, publicKey);
		}
		[Obsolete]
		public static string GenerateImplementationToken(Method method, int bits, Certificate cert)
		{
			return GenerateImplementationToken(method, bits, CipherMode.CBC, PaddingMode.PKCS7, true, cert);
		}
		[Obsolete]
		public static string GenerateImplementationToken(Method method, int bits, Asymmetric.Implementation implRSA)
		{
			return GenerateImplementationToken(method, bits, CipherMode.CBC, PaddingMode.PKCS7, true, implRSA);
		}

		/// <summary>
		/// A null public key passes no RSA object on, so the secrets go into the token only
		/// Base64-encoded. Otherwise the key is loaded into a temporary implementation that is
		/// disposed once the token is built.
		/// </summary>
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, bool deterministic, byte[] publicKey)
		{
			using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
			{
				if (publicKey != null) implPublic.Load(publicKey);
				return GenerateImplementationToken(method, keySize, mode, padding, deterministic, publicKey != null ? implPublic : null);
			}
		}
		/// <summary>
		/// Uses the certificate's public-key side. The null check sits inside using, which
		/// tolerates a null resource, and a certificate without a public key throws
		/// ImplementationException.
		/// </summary>
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, bool deterministic, Certificate cert)
		{
			using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
			{
				if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
				return GenerateImplementationToken(method, keySize, mode, padding, deterministic, implPublic);
			}
		}
		/// <summary>
		/// Creates a throwaway algorithm just to generate secrets. A deterministic token stores a
		/// random IV and key and later loads as DeterministicEncryption. Otherwise only a random
		/// key is stored, and the loader builds NonDeterministicEncryption, which draws a new IV
		/// per message.
		/// </summary>
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, bool deterministic, Asymmetric.Implementation? implRSA)
		{
			using (SymmetricAlgorithm algo = GetAlgorithm(method, keySize, mode, padding))
			{
				if (deterministic)
				{
					byte[] bytesIV, bytesSecret;
					GenerateRandomSecrets(algo, out bytesIV, out bytesSecret);
					return GenerateDeterministicToken(method, keySize, mode, padding, bytesIV, bytesSecret, implRSA);
				}

				byte[] secret = GenerateRandomSecret(algo);
				return GenerateNonDeterministicToken(method, keySize, mode, padding, secret, implRSA);
			}
		}
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, string salt, string password, bool deterministic, byte[] publicKey)
		{
			using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
			{
				if (publicKey != null) implPublic.Load(publicKey);
				return GenerateImplementationToken(method, keySize, mode, padding, salt, password, deterministic, publicKey != null ? implPublic : null);
			}
		}
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, string salt, string password, bool deterministic, Certificate cert)
		{
			using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
			{
				if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
				return GenerateImplementationToken(method, keySize, mode, padding, salt, password, deterministic, implPublic);
			}
		}
		/// <summary>
		/// Password-based variant with a fixed 10000 iterations and the default hash. In
		/// deterministic mode the IV is the first block of the salt's UTF-8 bytes; the salt length
		/// check applies in both modes.
		/// </summary>
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, string salt, string password, bool deterministic, Asymmetric.Implementation? implRSA)
		{
			using (SymmetricAlgorithm algo = GetAlgorithm(method, keySize, mode, padding))
			{
				if (deterministic)
				{
					byte[] bytesIV, bytesSecret;
					GenerateRFC2898Secrets(algo, salt, password, 10000, out bytesIV, out bytesSecret);
					return GenerateDeterministicToken(method, keySize, mode, padding, bytesIV, bytesSecret, implRSA);
				}

				byte[] secret = GenerateRFC2898Secret(algo, salt, password, 10000);
				return GenerateNonDeterministicToken(method, keySize, mode, padding, secret, implRSA);
			}
		}

		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[]? iv, byte[] key, byte[]? publicKey)
		{
			using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
			{
				if (publicKey != null) implPublic.Load(publicKey);
				return GenerateImplementationToken(method, keySize, mode, padding, iv, key, publicKey != null ? implPublic : null);
			}
		}
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[] iv, byte[] key, Certificate cert)
		{
			using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
			{
				if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
				return GenerateImplementationToken(method, keySize, mode, padding, iv, key, implPublic);
			}
		}
		/// <summary>
		/// Whether an IV is present decides the token kind: null gives a key-only token, anything
		/// else a token holding both.
		/// </summary>
		public static string GenerateImplementationToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[]? iv, byte[] key, Asymmetric.Implementation? implRSA)
		{
			if (iv == null) return GenerateNonDeterministicToken(method, keySize, mode, padding, key, implRSA);
			return GenerateDeterministicToken(method, keySize, mode, padding, iv, key, implRSA);
		}

		public static string GenerateDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[]? iv, byte[] key, byte[] publicKey)
		{
			using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
			{
				if (publicKey != null) implPublic.Load(publicKey);
				return GenerateDeterministicToken(method, keySize, mode, padding, iv, key, publicKey != null ? implPublic : null);
			}
		}
		public static string GenerateDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[] iv, byte[] key, Certificate cert)
		{
			using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
			{
				if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
				return GenerateDeterministicToken(method, keySize, mode, padding, iv, key, implPublic);
			}
		}
		/// <summary>
		/// Falls back to a key-only token when no IV is given, even though a deterministic token
		/// was asked for.
		/// </summary>
		public static string GenerateDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[]? iv, byte[] key, Asymmetric.Implementation? implRSA)
		{
			if (iv == null) return GenerateNonDeterministicToken(method, keySize, mode, padding, key, implRSA);
			return PrepareToken(typeof(DeterministicEncryption), method, keySize, mode, padding, iv, key, implRSA);
		}

		public static string GenerateNonDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[] key, byte[] publicKey)
		{
			using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
			{
				if (publicKey != null) implPublic.Load(publicKey);
				return GenerateNonDeterministicToken(method, keySize, mode, padding, key, publicKey != null ? implPublic : null);
			}
		}
		public static string GenerateNonDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[] key, Certificate cert)
		{
			using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
			{
				if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
				return GenerateNonDeterministicToken(method, keySize, mode, padding, key, implPublic);
			}
		}
		/// <summary>
		/// Stores only the key, and the impl attribute names NonDeterministicEncryption.
		/// </summary>
		public static string GenerateNonDeterministicToken(Method method, int keySize, CipherMode mode, PaddingMode padding, byte[] key, Asymmetric.Implementation? implRSA)
		{
			return PrepareToken(typeof(NonDeterministicEncryption), method, keySize, mode, padding, null, key, implRSA);
		}

        /// <summary>
        /// Serializes an existing implementation's algorithm, settings and secrets, optionally
        /// wrapped with a public key.
        /// </summary>
        public static string GenerateImplementationToken(Implementation impl, byte[] publicKey)
        {
            using (Asymmetric.Implementation implPublic = new Asymmetric.Implementation())
            {
                if (publicKey != null) implPublic.Load(publicKey);
                return GenerateImplementationToken(impl, publicKey != null ? implPublic : null);
            }
        }
        public static string GenerateImplementationToken(Implementation impl, Certificate cert)
        {
            using (Asymmetric.Implementation implPublic = cert.EncryptionImplementation!)
            {
                if (implPublic == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
                return PrepareToken(impl, implPublic);
            }
        }
        public static string GenerateImplementationToken(Implementation impl, Asymmetric.Implementation? implRSA)
        {
            return PrepareToken(impl, implRSA);
        }

        /// <summary>
        /// FillKeys gives a null IV for NonDeterministicEncryption, so its token has no iv element.
        /// The key size is read from the live algorithm.
        /// </summary>
        private static string PrepareToken(Implementation impl, Asymmetric.Implementation? implRSA)
        {
            byte[] bytesIV, bytesSecret;
            impl.FillKeys(out bytesIV, out bytesSecret);
            return PrepareToken(impl.GetType(), impl.Method, impl.Algorithm.KeySize, impl.Mode, impl.Padding, bytesIV, bytesSecret, implRSA);
        }

        /// <summary>
        /// Builds a token element whose attributes record the implementation type name, method, key
        /// size, mode and padding, with an optional iv child and a key child, each holding
        /// EncryptKey output. The XML text then goes through ReOrder.Encrypt with the shown
        /// sequence and Base64.EncryptToString. ReadToken and ReEncryptToken undo these steps in
        /// reverse with the same sequence, so all three must change together.
        /// </summary>
        private static string PrepareToken(Type tpImpl, Method method, int keySize, CipherMode mode, PaddingMode padding, byte[]? iv, byte[] key, Asymmetric.Implementation? implRSA)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<token></token>");
            XmlElement elTok = (XmlElement)doc.SelectSingleNode("//token")!;
            elTok.SetAttribute("impl", tpImpl.FullName);
            elTok.SetAttribute("method", method.ToString());
            elTok.SetAttribute("bits", keySize.ToString());
            elTok.SetAttribute("mode", mode.ToString());
            elTok.SetAttribute("padding", padding.ToString());

            if (iv != null)
            {
                XmlElement elIV = doc.CreateElement("iv");
                elIV.InnerText = EncryptKey(iv, implRSA);
                elTok.AppendChild(elIV);
            }
            {
                // The key element is always written; ReadToken requires it.
                XmlElement elKey = doc.CreateElement("key");
                elKey.InnerText = EncryptKey(key, implRSA);
                elTok.AppendChild(elKey);
            }

            string strToken = doc.OuterXml;
            string strTokenImm = ReOrder.Encrypt(new int[] { 1, 2, 3, 2, 1 }, strToken);
            return Base64.EncryptToString(strTokenImm);
        }
        #endregion

        #region implementation
        /// <summary>
        /// Loads a token whose secrets were stored without RSA wrapping.
        /// </summary>
        public static Implementation LoadImplementation(string strToken)
        {
            return LoadImplementation(strToken, (byte[])null);
        }
        /// <summary>
        /// A null private key means the token is read without RSA unwrapping.
        /// </summary>
        public static Implementation LoadImplementation(string strToken, byte[] privateKey)
        {
            using (Asymmetric.Implementation implPrivate = new Asymmetric.Implementation())
            {
                if (privateKey != null) implPrivate.Load(privateKey);
                return LoadImplementation(strToken, privateKey != null ? implPrivate : null);
            }
        }
        /// <summary>
        /// Uses the certificate's private-key side and throws ImplementationException when the
        /// certificate has none.
        /// </summary>
        public static Implementation LoadImplementation(string strToken, Certificate cert)
        {
            using (Asymmetric.Implementation implPrivate = cert.DecryptionImplementation!)
            {
                if (implPrivate == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain private key.");
                return LoadImplementation(strToken, implPrivate);
            }
        }
		/// <summary>
		/// The class is chosen by whether the token has an IV, not by its impl attribute. With an
		/// IV it builds DeterministicEncryption and sets IV and key; without one it builds
		/// NonDeterministicEncryption and sets only the key. Method, size, mode and padding come
		/// from the token attributes, so a size the algorithm rejects throws during construction.
		/// </summary>
		public static Implementation LoadImplementation(string strToken, Asymmetric.Implementation? implRSA)
		{
			Type tpImpl;
			Method method;
			int bits;
			CipherMode mode;
			PaddingMode padding;
			byte[] iv, key;
			ReadToken(strToken, implRSA, out tpImpl, out method, out bits, out mode, out padding, out iv, out key);

			Implementation? impl = null;
			if (iv != null)
			{
				DeterministicEncryption implIV = new DeterministicEncryption(method, bits, mode, padding);
				implIV.Initialize(iv, key);
				impl = implIV;
			}
			else
			{
				NonDeterministicEncryption implNIV = new NonDeterministicEncryption(method, bits, mode, padding);
				implNIV.Initialize(key);
				impl = implNIV;
			}
			return impl;
		}

        /// <summary>
        /// Undoes PrepareToken: Base64.Decrypt, then ReOrder.Decrypt with the same sequence, then
        /// XML parsing with no resolver, so no external resources are fetched. Attribute text is
        /// parsed into the enums and the bit count by the StringValue helpers. The iv element is
        /// optional and yields null when absent; the key element must exist. The impl name is
        /// resolved with Type.GetType, which returns null for a name it cannot find.
        /// </summary>
        private static void ReadToken(string strToken, Asymmetric.Implementation? implRSA, out Type tpImpl, out Method method, out int bits, out CipherMode mode, out PaddingMode padding, out byte[]? iv, out byte[] key)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string strTokenMod = Base64.Decrypt(strToken);
            string strTokenDec = ReOrder.Decrypt(new int[] { 1, 2, 3, 2, 1 }, strTokenMod);
            doc.LoadXml(strTokenDec);
			method = StringValue.Get(doc.DocumentElement!.GetAttribute("method")).ToEnum<Method>();
			bits = (int)(ValueAssistant)StringValue.Get(doc.DocumentElement!.GetAttribute("bits"));
			mode = StringValue.Get(doc.DocumentElement!.GetAttribute("mode")).ToEnum<CipherMode>();
			padding = StringValue.Get(doc.DocumentElement!.GetAttribute("padding")).ToEnum<PaddingMode>();

            XmlElement? elIV = doc.SelectSingleNode("//iv") as XmlElement;
            if (elIV != null)
            {
                string strIV = elIV.InnerText;
                iv = DecryptKey(strIV, implRSA);
            }
            else iv = null;
            string strKey = ((XmlElement)doc.SelectSingleNode("//key")!).InnerText;
            key = DecryptKey(strKey, implRSA);
			string? strImpl = doc.DocumentElement!.GetAttribute("impl");
			tpImpl = Type.GetType(strImpl!)!;
		}
        #endregion

        #region re-encryption of tokens
        /// <summary>
        /// Moves a token from one key pair to another: the private key unwraps the secrets and the
        /// public key rewraps them. Both keys are loaded into temporary implementations that are
        /// disposed afterwards.
        /// </summary>
        public static string ReEncryptToken(string strToken, byte[] privateKeyD, byte[] publicKeyE)
        {
            using (Asymmetric.Implementation implD = new Asymmetric.Implementation())
            {
                using (Asymmetric.Implementation implE = new Asymmetric.Implementation())
                {
                    implD.Load(privateKeyD);
                    implE.Load(publicKeyE);
                    return ReEncryptToken(strToken, implD, implE);
                }
            }
        }
        public static string ReEncryptToken(string strToken, Certificate certD, Certificate certE)
        {
            using (Asymmetric.Implementation implD = certD.DecryptionImplementation!)
            {
                using (Asymmetric.Implementation implE = certE.EncryptionImplementation!)
                {
                    if (implE == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain public key.");
                    if (implD == null) throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric token", "The certificate does not contain private key.");
                    return ReEncryptToken(strToken, implD, implE);
                }
            }
        }
        /// <summary>
        /// Only the iv and key texts change; the attributes stay as they are. A null implD reads
        /// the secrets as plain Base64 and a null implE writes them that way, so this can also add
        /// or remove RSA wrapping.
        /// </summary>
        public static string ReEncryptToken(string strToken, Asymmetric.Implementation? implD, Asymmetric.Implementation? implE)
        {
            string strTokenMod = Base64.Decrypt(strToken);
            string strTokenDec = ReOrder.Decrypt(new int[] { 1, 2, 3, 2, 1 }, strTokenMod);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(strTokenDec);
            XmlElement? elIV = doc.SelectSingleNode("//iv") as XmlElement;
            if (elIV != null)
            {
                byte[] bIV = DecryptKey(elIV.InnerText, implD);
                elIV.InnerText = EncryptKey(bIV, implE);
            }
            XmlElement? elKey = doc.SelectSingleNode("//key") as XmlElement;
            byte[] bKey = DecryptKey(elKey!.InnerText, implD);
            elKey.InnerText = EncryptKey(bKey, implE);
            strTokenDec = doc.OuterXml;
            strTokenMod = ReOrder.Encrypt(new int[] { 1, 2, 3, 2, 1 }, strTokenDec);
            return Base64.EncryptToString(strTokenMod);
        }
        #endregion

        #region embedded static facilities
        /// <summary>
        /// Splits the resource text on CR and LF separately, so CRLF line ends leave an empty entry
        /// between lines; that is why the first and third entries are decoded. The key size is set
        /// from the first entry's length in bits, e.g. 16 bytes give 128. The result is an AES
        /// CBC/PKCS7 DeterministicEncryption with metadata disabled.
        /// </summary>
        public static Implementation LoadEmbeddedImplementationLegacy()
        {
            string bufSpec = ResourceStream.ReadResource(typeof(Symmetric), "RijndaelKeys");
            string[] lines = bufSpec.Split("\r\n".ToCharArray());
            byte[] iv = Base64.StringToBuffer(lines[0]);
            byte[] key = Base64.StringToBuffer(lines[2]);
            int bits = iv.Length * 8;

            DeterministicEncryption impl = new DeterministicEncryption(Method.AES, bits, CipherMode.CBC, PaddingMode.PKCS7);
            impl.StringEncoding = EncodingForPlainEncryptionCalls;
            impl.MetaDataEnabled = false;
            impl.Initialize(key, iv);
            return impl;
        }
        /// <summary>
        /// Loads the embedded token resource with no RSA object, so its secrets must be stored
        /// Base64-only. The result uses EncodingForPlainEncryptionCalls and has metadata disabled.
        /// </summary>
        public static Implementation LoadEmbeddedImplementation()
        {
            string bufSpec = ResourceStream.ReadResource(typeof(Symmetric), "Symmetric.token");

            Implementation impl = LoadImplementation(bufSpec, (Asymmetric.Implementation?)null);
            impl.StringEncoding = EncodingForPlainEncryptionCalls;
            impl.MetaDataEnabled = false;
            return impl;
        }

        /// <summary>
        /// Each static convenience call loads and disposes its own implementation, so the token
        /// resource is read and parsed again on every call.
        /// </summary>
        public static byte[]? Encrypt(byte[] src)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                return impl.Encrypt(src);
            }
        }
        public static byte[]? Decrypt(byte[] src)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                return impl.Decrypt(src);
            }
        }
        /// <summary>
        /// Any exception is caught, and an empty string is returned in place of a ciphertext.
        /// </summary>
        public static string? Encrypt(string src)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    return impl.Encrypt(src);
                }
                catch
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// On any exception the input is returned unchanged, so text that was never encrypted
        /// passes through as is.
        /// </summary>
        public static string? Decrypt(string src)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    return impl.Decrypt(src);
                }
                catch
                {
                    return src;
                }
            }
        }

        /// <summary>
        /// Encrypts the object's members in place according to the options; any exception is caught
        /// and ignored.
        /// </summary>
        public static void Encrypt(object obj, EncryptionImplementation.ObjectEncryptionOptions? options = null)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    impl.Encrypt(obj, options);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Property-list variant: includeProps and excludeProps go straight to the implementation,
        /// and exceptions are ignored.
        /// </summary>
        public static void Encrypt(object obj, List<string>? includeProps, List<string>? excludeProps)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    impl.Encrypt(obj, includeProps, excludeProps);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Decrypts the object's members in place; any exception is caught and ignored.
        /// </summary>
        public static void Decrypt(object obj, EncryptionImplementation.ObjectEncryptionOptions? options = null)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    impl.Decrypt(obj, options);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Property-list decrypting variant; exceptions are ignored.
        /// </summary>
        public static void Decrypt(object obj, List<string>? includeProps, List<string>? excludeProps)
        {
            using (Implementation impl = LoadEmbeddedImplementation())
            {
                try
                {
                    impl.Decrypt(obj, includeProps, excludeProps);
                }
                catch
                {
                }
            }
        }
        #endregion

        #region implementation of the classes
        /// <summary>
        /// Base for the algorithm-backed implementations: it owns one configured SymmetricAlgorithm
        /// for its lifetime and exposes its settings. Subclasses decide how IVs are handled and
        /// what FillKeys reports for token export.
        /// </summary>
        public abstract class Implementation : EncryptionImplementation
        {
            protected SymmetricAlgorithm m_Algo;
            protected Method m_Method;

			/// <summary>
			/// Reports the secrets PrepareToken writes; a null IV means no iv element.
			/// </summary>
			public abstract void FillKeys(out byte[] iv, out byte[] key);

			#region construction/initialization
			/// <summary>
			/// Mode and padding stay at the algorithm's defaults here; the other constructor sets
			/// them explicitly.
			/// </summary>
			protected Implementation(Method method, int bits)
            {
                m_Algo = GetAlgorithm(method, bits);
                m_Method = method;
            }
            protected Implementation(Method method, int bits, CipherMode mode, PaddingMode padding = PaddingMode.PKCS7)
            {
                m_Algo = GetAlgorithm(method, bits, mode, padding);
                m_Method = method;
            }
			#endregion

			#region properties
			public Method Method 
            {
                get
                {
                    return m_Method;
                }
            }
            public SymmetricAlgorithm Algorithm 
            {
                get
                {
                    return m_Algo;
                }
            }
            /// <summary>
            /// The setters write straight through to the owned algorithm.
            /// </summary>
            public CipherMode Mode 
            {
                get
                {
                    return m_Algo.Mode;
                }
                set
                {
                    m_Algo.Mode = value;
                }
            }
            public PaddingMode Padding 
            {
                get
                {
                    return m_Algo.Padding;
                }
                set
                {
                    m_Algo.Padding = value;
                }
            }
			#endregion

			#region key back-up
			/// <summary>
			/// The random variants also install the new values in the algorithm; the RFC 2898
			/// variants only compute them and leave installing to Initialize.
			/// </summary>
			public void GenerateSecrets(out byte[] iv, out byte[] key)
			{
				GenerateRandomSecrets(m_Algo, out iv, out key);
			}
			public void GenerateSecrets(string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod, out byte[] iv, out byte[] key)
			{
				GenerateRFC2898Secrets(m_Algo, saltPhrase, passPhrase, noIterations, hashMethod, out iv, out key);
			}
			public byte[] GenerateSecret()
			{
				return GenerateRandomSecret(m_Algo);
			}
			public byte[] GenerateSecret(string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod)
			{
				return GenerateRFC2898Secret(m_Algo, saltPhrase, passPhrase, noIterations, hashMethod);
			}
			#endregion

			/// <summary>
			/// Clears the algorithm's key material, disposes it and nulls the field, ignoring
			/// errors; a repeated Dispose skips this block, and GetEncryptor/GetDecryptor return
			/// null afterwards.
			/// </summary>
			public override void Dispose()
            {
                if (m_Algo != null)
                {
                    try
                    {
                        m_Algo.Clear();
                        ((IDisposable)m_Algo)?.Dispose();
                    }
                    catch
                    {
                    }
                    m_Algo = null!;
                }
                base.Dispose();
            }
        }
        /// <summary>
        /// Uses the algorithm's stored IV for every message, so equal plaintexts give equal
        /// ciphertexts; transforms are cached where the platform allows reuse.
        /// </summary>
        public class DeterministicEncryption : Implementation
        {
            private ICryptoTransform? m_Encryptor;
            private ICryptoTransform? m_Decryptor;
			/// <summary>
			/// Set once per process from the At462 framework check; when false, a new transform is
			/// created for every call.
			/// </summary>
			private static bool s_SupportsReuse;

			static DeterministicEncryption()
            {
                TargetFrameworkInfo? tgfw = ContextInstrumentation.TargetFrameworkInfo;
                s_SupportsReuse = tgfw.At462;
            }

            public DeterministicEncryption(Method method, int bits) : base(method, bits)
            {
            }
            public DeterministicEncryption(Method method, int bits, CipherMode mode, PaddingMode padding = PaddingMode.PKCS7) : base(method, bits, mode, padding)
            {
            }

            #region transform
            /// <summary>
            /// Returns null after disposal. A newly created transform is kept for later calls only
            /// when reuse is supported and the transform reports it can be reused; otherwise it is
            /// handed out uncached.
            /// </summary>
            public ICryptoTransform? GetEncryptor()
            {
                if (m_Algo == null) return null;
                if (m_Encryptor != null) return m_Encryptor;
                ICryptoTransform et = m_Algo.CreateEncryptor();
                if (s_SupportsReuse && et.CanReuseTransform) m_Encryptor = et;
                return et;
            }
            public ICryptoTransform? GetDecryptor()
            {
                if (m_Algo == null) return null;
                if (m_Decryptor != null) return m_Decryptor;
                ICryptoTransform et = m_Algo.CreateDecryptor();
                if (s_SupportsReuse && et.CanReuseTransform) m_Decryptor = et;
                return et;
            }
            /// <summary>
            /// Drops the cached transforms. It must run after any key or IV change, because a
            /// transform stays bound to the key and IV it was created with.
            /// </summary>
            protected override void Reset()
            {
                if (m_Encryptor != null)
                {
                    m_Encryptor.Dispose();
                    m_Encryptor = null;
                }
                if (m_Decryptor != null)
                {
                    m_Decryptor.Dispose();
                    m_Decryptor = null;
                }
            }
            #endregion

            #region re-initializing
            public void Initialize(string iv, string key)
            {
                Initialize(Base64.StringToBuffer(iv), Base64.StringToBuffer(key));
            }
            /// <summary>
            /// Installs the IV and key, then calls Reset so the next call builds transforms from
            /// the new values.
            /// </summary>
            public void Initialize(byte[] iv, byte[] key)
            {
                InitializeAlgorithm(m_Algo, iv, key);
                Reset();
            }
            /// <summary>
            /// Password-based setup: the key is derived with RFC 2898 and the IV is taken from the
            /// salt's leading bytes.
            /// </summary>
            public void Initialize(string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod = null)
            {
                byte[] bytesIV, bytesSecret;
                GenerateSecrets(saltPhrase, passPhrase, noIterations, hashMethod, out bytesIV, out bytesSecret);
                Initialize(bytesIV, bytesSecret);
            }
			#endregion

			public override void FillKeys(out byte[] iv, out byte[] key)
            {
                iv = m_Algo.IV;
                key = m_Algo.Key;
            }

            /// <summary>
            /// Passes the cached or fresh transform; the generic helper leaves its disposal to this
            /// class.
            /// </summary>
            protected override byte[] ExecuteEncrypt(ArraySegment<byte> data)
            {
                return Encrypt<ArraySegment<byte>, byte[]>(m_Algo, data, GetEncryptor())!;
            }

            protected override byte[] ExecuteDecrypt(ArraySegment<byte> data)
            {
                return Decrypt<ArraySegment<byte>, byte[]?>(m_Algo, data, GetDecryptor())!;
            }

            public override void Dispose()
            {
                Reset();
                base.Dispose();
            }
        }
        /// <summary>
        /// Draws a fresh random IV for every encryption and prepends it to the ciphertext, so only
        /// the key needs storing and equal plaintexts give different outputs.
        /// </summary>
        public class NonDeterministicEncryption : Implementation
        {
            /// <summary>
            /// Hands out random IVs from a pre-filled buffer, while a second buffer is refilled on
            /// a background thread, so most calls only copy bytes. Every access to the buffers and
            /// position goes through m_lock.
            /// </summary>
            private class IVSupplier : IDisposable
            {
                private byte[] m_SourceBuffer;
                private int m_CurrentPosition;
                private byte[]? m_NextBuffer;
                private int m_BlockSize;
                private int m_Capacity;
                private System.Security.Cryptography.RNGCryptoServiceProvider m_RNG = new System.Security.Cryptography.RNGCryptoServiceProvider();
                private System.Object m_lock = new System.Object();

                /// <summary>
                /// Both buffers are filled synchronously before the supplier can be used; blockSize
                /// is counted in bytes.
                /// </summary>
                public IVSupplier(int blockSize, int capacityInBlocks)
                {
                    m_BlockSize = blockSize;
                    m_Capacity = capacityInBlocks;

                    m_SourceBuffer = _Prepare();
                    m_NextBuffer = _Prepare();
                }

                private byte[] _Prepare()
                {
                    return GenerateRandomBuffer(m_RNG, m_Capacity * m_BlockSize);
                }
                /// <summary>
                /// Copies the next blockSize bytes and advances. When the current buffer cannot
                /// supply a whole block, it waits for the spare, swaps it in and clears the spare
                /// slot; an empty slot then starts a thread that fills a new one. Example: AES with
                /// 16-byte blocks and a capacity of 10000 gives 160000-byte buffers, so a swap
                /// happens every 10000 IVs.
                /// </summary>
                public byte[] Dispense()
                {
                    lock (m_lock)
                    {
                        if (m_CurrentPosition + m_BlockSize > m_SourceBuffer.Length)
                        {	//rotate the buffers
                            _WaitForBufferReady();
                            m_SourceBuffer = m_NextBuffer!;
                            m_CurrentPosition = 0;
                            m_NextBuffer = null;
                        }

                        byte[] bufChunk = new byte[m_BlockSize];
                        Array.Copy(m_SourceBuffer, m_CurrentPosition, bufChunk, 0, bufChunk.Length);
                        m_CurrentPosition += m_BlockSize;

                        if (m_NextBuffer == null)
                        {	//next chunk of buffers in preparation
                            System.Threading.Thread thr = new System.Threading.Thread(_PrepareNextBuffer);
                            thr.Start();
                        }
                        return bufChunk;
                    }
                }
                /// <summary>
                /// Polls for the spare buffer. Monitor.Wait releases m_lock for up to 10 ms at a
                /// time, which lets _PrepareNextBuffer take the lock and store its buffer even when
                /// the caller, such as Dispense, already holds it.
                /// </summary>
                private void _WaitForBufferReady()
                {
                    while (true)
                    {
                        lock (m_lock)
                        {
                            if (m_NextBuffer != null) return;
                            System.Threading.Monitor.Wait(m_lock, 10);
                        }
                    }
                }
                /// <summary>
                /// Generates outside the lock, so Dispense is not blocked during random generation,
                /// then publishes the buffer under the lock.
                /// </summary>
                private void _PrepareNextBuffer()
                {
                    byte[] bufNext = _Prepare();
                    lock (m_lock)
                    {
                        m_NextBuffer = bufNext;
                    }
                }

                /// <summary>
                /// Waits until a pending background refill has stored its buffer, so no refill
                /// thread is still writing after disposal.
                /// </summary>
                public void Dispose()
                {
                    _WaitForBufferReady();
                }
            }

            private IVSupplier m_IV;

            public NonDeterministicEncryption(Method method, int bits) : base(method, bits)
            {
                InitIV();
            }
            public NonDeterministicEncryption(Method method, int bits, CipherMode mode, PaddingMode padding = PaddingMode.PKCS7) : base(method, bits, mode, padding)
            {
                InitIV();
            }
            private void InitIV()
            {
                // One IV is one cipher block in bytes, and 10000 blocks are pre-generated per
                // buffer.
                m_IV = new IVSupplier(m_Algo.BlockSize / 8, 10000);
            }

            #region reinitialize
            public void Initialize(string key)
            {
                Initialize(Base64.StringToBuffer(key));
            }
            /// <summary>
            /// Sets only the key; the algorithm's IV is not used, because every call passes its
            /// own.
            /// </summary>
            public void Initialize(byte[] key)
            {
                InitializeAlgorithm(m_Algo, null, key);
            }
            public void Initialize(string saltPhrase, string passPhrase, int noIterations, HashAlgorithm? hashMethod = null)
            {
                InitializeAlgorithm(m_Algo, null, GenerateSecret(saltPhrase, passPhrase, noIterations, hashMethod));
            }
			#endregion 
			
			public override void FillKeys(out byte[] iv, out byte[] key)
            {
                iv = null;
                key = m_Algo.Key;
            }

            /// <summary>
            /// The output is the IV followed by the ciphertext, e.g. 16 + 32 bytes for a 20-byte
            /// AES input with PKCS7 padding.
            /// </summary>
            protected override byte[] ExecuteEncrypt(ArraySegment<byte> data)
            {
                byte[] bufIV = m_IV.Dispense();
                byte[] bufRes = Encrypt<ArraySegment<byte>, byte[]>(m_Algo, data, bufIV)!;
                return ByteArray.Combine(new byte[][] { bufIV, bufRes });
            }

            /// <summary>
            /// Splits at one block: the first segment is the IV written by ExecuteEncrypt and the
            /// second is the ciphertext, which is decrypted with the current key.
            /// </summary>
            protected override byte[] ExecuteDecrypt(ArraySegment<byte> data)
            {
                List<ArraySegment<byte>> bufs = data.Split<byte>(m_Algo.BlockSize / 8);
                byte[] bufIV = bufs[0].FromSegment<byte>(true)!;
                ArraySegment<byte> data1 = bufs[1];
                byte[] res = Decrypt<ArraySegment<byte>, byte[]>(m_Algo, data1, bufIV)!;
                return res;
            }

            /// <summary>
            /// Waits for the IV supplier's background refill before the algorithm is cleared.
            /// </summary>
            public override void Dispose()
            {
                if (m_IV != null)
                {
                    m_IV.Dispose();
                    m_IV = null;
                }
                base.Dispose();
            }
        }
        /// <summary>
        /// Does no cryptography; it only tags data with one of two eight-byte markers. Encrypting
        /// untagged data prepends the indicator marker, and decrypting strips it again. Decrypting
        /// data without the indicator instead produces hex text of the pass-through marker plus the
        /// data, and encrypting that text gives back the original bytes, so values taken out
        /// through NullEncryption can be put back unchanged.
        /// </summary>
        public class NullEncryption : EncryptionImplementation
        {
            /// <summary>
            /// Builds the pass-through text: the pass-through marker followed by the data, written
            /// as hex and encoded with the given encoding. bz and IsPassThru expect this text to
            /// begin with 0x.
            /// </summary>
            internal static byte[] bx(ArraySegment<byte> ad, Encoding textRepresentationEncoding)
            {
                byte[] a3 = ArraySegmentAssistant.Combine(new ArraySegment<byte>[]
                {
                    s_PassThru.ToSegment(),
                    ad
                });
                return TextIO.BytesFromString(ByteArray.ToHex(a3, true, false), textRepresentationEncoding);
            }

            // IMPORTANT NOTE: In this object decryption is not an operation inverse to the encryption!!!

            // NOTE: this is useful in pre-encrypting sensitive data in one particular case:
            //      using Symmetric.Implementation.EncryptSelective the pre-encrypted data may only get preserved if
            //          those objects are represented by instances of MetaData (the owner implementation of Symmetric
            //          instance needs to have MetaDataEnabled == true for this to work or the Encrypt* methods need to
            //          be passed options->useMeta==true)
            //      if the middle object (the one who's pre-encrypted) is a list, then the list has to be marked <List> of
            //          the A.Null type, and items need to be markes with <Item> of the representative type.
            //          The A.Null type is said item's StringValue 

            internal static byte[] bz(ArraySegment<byte> evaluationData, ArraySegment<byte> realData, Encoding textRepresentationEncoding)
            {
                // When the evaluated text is valid 0x hex whose bytes start with the pass-through
                // marker, the bytes after the marker are returned as they are. Any other input
                // gets the indicator marker in front of the whole original data.
                string tempString = TextIO.StringFromBytes(evaluationData, textRepresentationEncoding);
                if (tempString.StartsWith("0x"))
                {
                    byte[]? tempData = ByteArray.FromHexSafe(tempString);
                    if (tempData != null)
                    {
                        if (ByteArray.EqualSimple(tempData, s_PassThru, s_PassThru.Length))
                        {
                            return ByteArray.Subarray(tempData, s_PassThru.Length);
                        }
                    }
                }
                return ArraySegmentAssistant.Combine(new ArraySegment<byte>[]
                {
                    s_Indicator.ToSegment(),
                    realData
                });
            }

            private static readonly byte[] s_Indicator = new byte[] { 0x53, 0x43, 0x54, 0x4E, 0x4F, 0x45, 0x4E, 0x43 };
            private static readonly byte[] s_PassThru = new byte[] { 0x53, 0x43, 0x54, 0x50, 0x41, 0x53, 0x53, 0x54 };

            /// <summary>
            /// Inverts every marker byte in place before first use, so the values compared at run
            /// time are the complements of the literals above.
            /// </summary>
            static NullEncryption()
            {
                for (int czE = 0; czE < s_Indicator.Length; czE++) s_Indicator[czE] = (byte)~s_Indicator[czE];
                for (int czE = 0; czE < s_PassThru.Length; czE++) s_PassThru[czE] = (byte)~s_PassThru[czE];
            }

            /// <summary>
            /// Both overrides route to the _Encrypt/_Decrypt overrides below.
            /// </summary>
            protected override byte[] ExecuteEncrypt(ArraySegment<byte> data) { return _Encrypt(data); }
            protected override byte[] ExecuteDecrypt(ArraySegment<byte> data) { return _Decrypt(data); }

            /// <summary>
            /// Indicator-tagged data loses its marker and is returned as stored. Otherwise the
            /// metadata prefix decides. No prefix gives pass-through text in StringEncoding. A
            /// string prefix is kept, followed by pass-through text in the string's own encoding.
            /// Any other type returns the prefix with that type's default value in place of the
            /// data.
            /// </summary>
            protected override byte[] _Decrypt(ArraySegment<byte> dataInput)
            {
                if (dataInput.StartsWith(s_Indicator))
                {
                    //the data doesn't have typecode/encoding prefix
                    return dataInput.Mid(s_Indicator.Length).FromSegment<byte>(true)!;
                }
                else
                {
                    byte[]? prefix;
                    MetaData? md = null;
                    ArraySegment<byte> rest = MetaData.ProcessIncomingData(dataInput, out prefix);
                    if (prefix == null)
                    {
                        return bx(rest, StringEncoding);
                    }
                    else
                    {
                        md = MetaData.FromBytes(prefix.ToSegment())!;
                        if (md.TypeCode == TypeCode.String)
                        {
                            byte[] tempStringEncrypted = bx(rest, md.Encoding!);
                            return ByteArray.Combine(new byte[][] { prefix, tempStringEncrypted });
                        }
                        else
                        {
                            object retObj = ValueAssistant.GetDefaultValue(md.Type!)!;
                            return ArraySegmentAssistant.Combine(new ArraySegment<byte>[]
                            {
                                prefix.ToSegment(),
                                EncryptionImplementation.PrepareInputForEncryption(retObj, StringEncoding)
                            });
                        }
                    }
                }
            }
            /// <summary>
            /// True when the text is 0x hex whose bytes begin with the pass-through marker, i.e.
            /// output of decrypting untagged data.
            /// </summary>
            public static bool IsPassThru(string textRepresentation)
            {
                if (textRepresentation.StartsWith("0x"))
                {
                    byte[]? tempData = ByteArray.FromHexSafe(textRepresentation);
                    if (tempData != null)
                    {
                        if (ByteArray.EqualSimple(tempData, s_PassThru, s_PassThru.Length))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            /// <summary>
            /// Untyped and string data go through bz, so pass-through text is unwrapped. Data with
            /// any other type code is tagged with the indicator as a whole, metadata prefix
            /// included.
            /// </summary>
            protected override byte[] _Encrypt(ArraySegment<byte> dataInput)
            {
                MetaData? md = null;
                ArraySegment<byte> rest = MetaData.ProcessIncomingData(dataInput, out md);
                if (md == null)
                {
                    return bz(rest, dataInput, StringEncoding);
                }
                else if (md.TypeCode == TypeCode.String)
                {
                    return bz(rest, dataInput, md.Encoding!);
                }
                else
                    return ArraySegmentAssistant.Combine(new ArraySegment<byte>[]
                    {
                    s_Indicator.ToSegment(),
                    dataInput
                    });
            }
        }
        #endregion
    }
}
