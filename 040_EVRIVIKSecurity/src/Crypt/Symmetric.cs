/*
 * Wraps the .NET symmetric ciphers named by the Method enum and moves a fresh IV and key from one
 * party to another inside an RSA-protected text token. GenerateImplementationToken builds an
 * Implementation, generates its secrets and hands them to PrepareToken, which RSA-encrypts each
 * secret, writes an XML token, reorders the text and Base64-encodes it. LoadImplementation runs
 * ReadToken to undo those steps in reverse and returns an Implementation initialized with the
 * recovered IV and key. Encrypt and Decrypt stream bytes through a CryptoStream. A further path
 * builds an AES instance from IV and key text held in an embedded resource. The static members
 * keep no shared state.
 */
using System.Security.Cryptography;
using System.IO;
using System.Reflection;
using System.Xml;
using System;
using System.Collections;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using EVRIVIK.IO;

namespace EVRIVIK.Security.Crypt
{
	public class Symmetric
	{
		// Server side can generate symmetric method, IV and KEY, encrypt IV and KEY with RSA public key and build
		// a token containing method, bits, IV and KEY. Client then
		// decrypts token using RSA private key and creates symmetric algorithm.
		public static void GenerateSecrets(SymmetricAlgorithm algo, out byte[] bytesIV, out byte[] bytesSecret)
		{
			// The IV length follows the algorithm's BlockSize and the key length follows its
			// KeySize, so KeySize must be set before this call, as Implementation's constructor
			// does.
			algo.GenerateIV();
			algo.GenerateKey();
			bytesIV = algo.IV;
			bytesSecret = algo.Key;
		}
		/// <summary>
		/// The Key and IV setters check lengths against the algorithm's legal key sizes and block
		/// size, and throw CryptographicException on a mismatch.
		/// </summary>
		public static void InitializeAlgorithm(SymmetricAlgorithm algo, byte[] bytesIV, byte[] bytesSecret)
		{
			algo.IV = bytesIV;
			algo.Key = bytesSecret;
		}
		/// <summary>
		/// The secret is RSA-encrypted and then Base64-encoded so it can sit as XML text;
		/// DecryptKey reverses these two steps in the opposite order.
		/// </summary>
		public static string EncryptKey(byte[] secret, byte[] publicKey)
		{
			secret = Asymmetric.Encrypt(secret, publicKey);
			return Base64.BufferToString(secret);
		}
		public static byte[] DecryptKey(string secret, byte[] privateKey)
		{
			byte[] rgb = Base64.StringToBuffer(secret);
			return Asymmetric.Decrypt(rgb, privateKey);
		}
		public static string EncryptKey(byte[] secret, Asymmetric.Implementation implRSA)
		{
			secret = implRSA.Encrypt(secret);
			return Base64.BufferToString(secret);
		}
		public static byte[] DecryptKey(string secret, Asymmetric.Implementation implRSA)
		{
			byte[] rgb = Base64.StringToBuffer(secret);
			return implRSA.Decrypt(rgb);
		}
		public static int[] GetKeySizes(Method method)
		{
			SymmetricAlgorithm symAlgo = GetAlgorithm(method);
			KeySizes[] sizes = symAlgo.LegalKeySizes;
			ArrayList list = new ArrayList();
			foreach (KeySizes ks in sizes)
			{
				// Each KeySizes entry expands into every size from MinSize to MaxSize. For
				// example, 128 to 256 with a step of 64 gives 128, 192 and 256. A SkipSize of 0
				// means a single size, and stepping by 1 stops the loop from never advancing.
				for (int i = ks.MinSize; i <= ks.MaxSize; i += ((ks.SkipSize == 0) ? 1 : ks.SkipSize))
					list.Add(i);
			}
			int[] intelements = new int[list.Count];
			for (int i = 0; i < list.Count; i++)
				intelements[i] = (int)list[i];
			return intelements;
		}
		public static SymmetricAlgorithm GetAlgorithm(Method method)
		{
			// Each Method member carries a Tag attribute naming a SymmetricAlgorithm type, which
			// is created here through its parameterless constructor.
			Type algorithmClass = (Type)EnumElement.ToEnumElement(method).Tag;
			ConstructorInfo ctor = algorithmClass.GetConstructor(new Type[] { });
			return (SymmetricAlgorithm)ctor.Invoke(new object[] { });
		}
		public static string GenerateImplementationToken(Method method, int bits, byte[] publicKey)
		{
			// The RSA instance lives only while the token is built and is disposed afterwards.
			using (Asymmetric.Implementation implRSA = new Asymmetric.Implementation())
			{
				implRSA.Load(publicKey);
				return GenerateImplementationToken(method, bits, implRSA);
			}
		}
		public static string GenerateImplementationToken(Method method, int bits, Asymmetric.Implementation implRSA)
		{
			// The symmetric instance is disposed once the token is built, so the generated secrets
			// leave this method only inside the token.
			using (Implementation symAlgo = new Implementation(method, bits))
			{
				byte[] iv, key;
				symAlgo.GenerateSecrets(out iv, out key);
				return PrepareToken(method, bits, iv, key, implRSA);
			}
		}
		private static string PrepareToken(Method method, int bits, byte[] iv, byte[] key, Asymmetric.Implementation implRSA)
		{
			string strIV = EncryptKey(iv, implRSA);
			string strKey = EncryptKey(key, implRSA);
			XmlDocument xmldoc = new XmlDocument();
			// The token element gets method and bits attributes, and its iv and key children hold
			// the RSA-encrypted Base64 secrets.
			xmldoc.LoadXml("<token><iv/><key/></token>");
			XmlElement xel = (XmlElement)xmldoc.SelectSingleNode("//token");
			xel.SetAttribute("method", method.ToString());
			xel.SetAttribute("bits", bits.ToString());
			xel = (XmlElement)xmldoc.SelectSingleNode("//iv");
			xel.InnerText = strIV;
			xel = (XmlElement)xmldoc.SelectSingleNode("//key");
			xel.InnerText = strKey;
			string strToken = xmldoc.InnerXml;
			// ReadToken must use the same sequence to restore the text, or the XML will not parse.
			string strReorderedToken = ReOrder.Encrypt(new int[] { 1, 2, 3, 2, 1 }, strToken);
			return Base64.EncryptToString(strReorderedToken);
		}
		public static Symmetric.Implementation LoadImplementation(string strToken, byte[] privateKey)
		{
			using (Asymmetric.Implementation implRSA = new Asymmetric.Implementation())
			{
				implRSA.Load(privateKey);
				return LoadImplementation(strToken, implRSA);
			}
		}
		/// <summary>
		/// The returned Implementation is owned by the caller and must be disposed by it. The RSA
		/// instance is no longer needed once ReadToken has recovered the secrets.
		/// </summary>
		public static Symmetric.Implementation LoadImplementation(string strToken, Asymmetric.Implementation implRSA)
		{
			Symmetric.Method symmethod;
			int bits;
			byte[] iv, key;
			Symmetric.ReadToken(strToken, implRSA, out symmethod, out bits, out iv, out key);
			Implementation implSym = new Implementation(symmethod, bits);
			implSym.Initialize(iv, key);
			return implSym;
		}
		private static void ReadToken(string strToken, Asymmetric.Implementation implRSA, out Symmetric.Method method, out int bits, out byte[] iv, out byte[] key)
		{
			XmlDocument xmldoc = new XmlDocument();
			// With no resolver, the loader does not fetch external resources that the token text
			// might reference.
			xmldoc.XmlResolver = null;
			string dec = Base64.Decrypt(strToken);
			string decD = ReOrder.Decrypt(new int[] { 1, 2, 3, 2, 1 }, dec);
			xmldoc.LoadXml(decD);
			// PrepareToken writes method.ToString(), so the attribute must match an enum member
			// name; renaming a member makes older tokens unreadable.
			method = (Symmetric.Method)((ValueAssistant)StringValue.Get(xmldoc.DocumentElement.GetAttribute("method"))).ToEnum(typeof(Symmetric.Method));
			bits = ((ValueAssistant)StringValue.Get(xmldoc.DocumentElement.GetAttribute("bits"))).IntValue;

			string strIV = ((XmlElement)xmldoc.SelectSingleNode("//iv")).InnerText;
			string strKey = ((XmlElement)xmldoc.SelectSingleNode("//key")).InnerText;
			iv = DecryptKey(strIV, implRSA);
			key = DecryptKey(strKey, implRSA);
		}
		/// <summary>
		/// Decrypts the IV and key with one RSA key and re-encrypts them with another, keeping the
		/// method and bits. A different holder can then load the same symmetric secrets.
		/// </summary>
		public static string ReEncryptToken(string strToken, Asymmetric.Implementation implD, Asymmetric.Implementation implE)
		{
			Symmetric.Method method;
			int bits;
			byte[] iv, key;
			ReadToken(strToken, implD, out method, out bits, out iv, out key);
			return PrepareToken(method, bits, iv, key, implE);
		}
		public static string GenerateImplementationToken(Method method, int bits, Certificate cert)
		{
			// A using block accepts null and simply skips disposal, so the null check can sit
			// inside it.
			using (Asymmetric.Implementation impl = cert.EncryptionImplementation)
			{
				if (impl == null)
					throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric tokem", "The certificate does not contain public key.");
				return GenerateImplementationToken(method, bits, impl);
			}
		}
		public static Symmetric.Implementation LoadImplementation(string strToken, Certificate cert)
		{
			using (Asymmetric.Implementation impl = cert.DecryptionImplementation)
			{
				if (impl == null)
					throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric tokem", "The certificate does not contain private key.");
				return LoadImplementation(strToken, impl);
			}
		}
		public static string ReEncryptToken(string strToken, Certificate certD, Certificate certE)
		{
			// Both RSA instances are taken from the certificates before either is checked, and
			// both are disposed when the block ends, even if a check throws.
			using (Asymmetric.Implementation implD = certD.DecryptionImplementation)
			{
				using (Asymmetric.Implementation implE = certE.EncryptionImplementation)
				{
					if (implE == null)
						throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric tokem", "The certificate does not contain public key.");
					if (implD == null)
						throw new EncryptionImplementation.ImplementationException("Cannot decrypt symmetric tokem", "The certificate does not contain private key.");
					return ReEncryptToken(strToken, implD, implE);
				}
			}

		}
		public static byte[] Encrypt(SymmetricAlgorithm algo, byte[] src)
		{
			using (ICryptoTransform xform = algo.CreateEncryptor())
			using (MemoryStream ms0 = new MemoryStream(src))
			using (MemoryStream ms1 = new MemoryStream())
			using (CryptoStream cs = new CryptoStream(ms1, xform, CryptoStreamMode.Write))
			{
				EVRIVIK.IO.BinaryIO.TransferStream(ms0, cs);
				// FlushFinalBlock writes the last padded block; without it, ms1 would lack the
				// final bytes.
				cs.FlushFinalBlock();
				cs.Close();
				// MemoryStream.ToArray still works after the CryptoStream has closed ms1.
				return ms1.ToArray();
			}
		}
		public static byte[] Decrypt(SymmetricAlgorithm algo, byte[] src)
		{
			using (ICryptoTransform xform = algo.CreateDecryptor())
			using (MemoryStream ms0 = new MemoryStream(src))
			using (MemoryStream ms1 = new MemoryStream())
			using (CryptoStream cs = new CryptoStream(ms0, xform, CryptoStreamMode.Read))
			{
				// In read mode the decryptor removes the padding as the stream is drained. A wrong
				// key or IV usually shows up as a CryptographicException about the padding.
				EVRIVIK.IO.BinaryIO.TransferStream(cs, ms1);
				cs.Close();
				return ms1.ToArray();
			}
		}
		public static string Encrypt(SymmetricAlgorithm salgo, string strData)
		{
			byte[] dosData = TextIO.BytesFromString(strData);
			dosData = Encrypt(salgo, dosData);
			return TextIO.StringFromBytes(dosData);
		}
		public static string Decrypt(SymmetricAlgorithm salgo, string strData)
		{
			byte[] dosData = TextIO.BytesFromString(strData);
			dosData = Decrypt(salgo, dosData);
			return TextIO.StringFromBytes(dosData);
		}
		public static Symmetric.Implementation LoadEmbeddedImplementation()
		{
			string strKeys = ResourceStream.ReadResource(typeof(Symmetric), "RijndaelKeys");
			// Splitting on '\r' and '\n' separately leaves an empty entry between them, so with
			// CRLF line breaks the second line lands at index 2.
			string[] strElems = strKeys.Split("\r\n".ToCharArray());
			byte[] bytIV = Base64.StringToBuffer(strElems[0]);
			byte[] bytKey = Base64.StringToBuffer(strElems[2]);
			int bits = bytIV.Length * 8;
			Symmetric.Implementation impl = new Symmetric.Implementation(Symmetric.Method.AES, bits);
			impl.Initialize(bytKey, bytIV);
			return impl;

		}
		public static string ReadResourceString(Assembly asm, string resName)
		{
			string strRet = null;
			// A resource matches on its exact name, ignoring case, or on a name ending in "." plus
			// resName, as namespace-qualified manifest names do. A match that cannot be read is
			// skipped, the first readable match wins, and null is returned if none is found.
			foreach (string name in asm.GetManifestResourceNames())
				if (String.Compare(resName, name, StringComparison.InvariantCultureIgnoreCase) == 0 || name.EndsWith("." + resName, StringComparison.InvariantCultureIgnoreCase))
				{
					try
					{
						strRet = TextIO.StringFromStream(asm.GetManifestResourceStream(name));
					}
					catch
					{
						continue;
					}
					break;
				}
			return strRet;
		}
		public static byte[] Encrypt(byte[] src)
		{
			// Each call reads the resource and builds a new instance, which is disposed before
			// returning.
			using (Implementation impl = LoadEmbeddedImplementation())
			{
				return impl.Encrypt(src);
			}

		}
		public static byte[] Decrypt(byte[] src)
		{
			using (Implementation impl = LoadEmbeddedImplementation())
			{
				return impl.Decrypt(src);
			}

		}
		public static string Encrypt(string src)
		{
			using (Implementation impl = LoadEmbeddedImplementation())
			{
				return impl.Encrypt(src);
			}
		}
		public static string Decrypt(string src)
		{
			using (Implementation impl = LoadEmbeddedImplementation())
			{
				return impl.Decrypt(src);
			}
		}

		/// <summary>
		/// Every member must carry a Tag type with a parameterless constructor that derives from
		/// SymmetricAlgorithm, or GetAlgorithm fails.
		/// </summary>
		[EVRIVIK.Reflection.EnumElement.UseDisplayName]
		public enum Method
		{
			[EVRIVIK.Reflection.EnumElement.DisplayName("Rijndeal/AES")]
			[EVRIVIK.Reflection.EnumElement.Tag(typeof(RijndaelManaged))]
			AES,
			[EVRIVIK.Reflection.EnumElement.Tag(typeof(DESCryptoServiceProvider))]
			DES,
			[EVRIVIK.Reflection.EnumElement.Tag(typeof(RC2CryptoServiceProvider))]
			RC2,
			[EVRIVIK.Reflection.EnumElement.Tag(typeof(TripleDESCryptoServiceProvider))]
			TripleDES
		}
		public class Implementation : EncryptionImplementation, IDisposable
		{
			SymmetricAlgorithm m_Algo;
			/// <summary>
			/// The KeySize setter rejects sizes that GetKeySizes would not list, throwing
			/// CryptographicException.
			/// </summary>
			public Implementation(Method method, int bits)
			{
				this.m_Algo = Symmetric.GetAlgorithm(method);
				this.m_Algo.KeySize = bits;
			}
			public SymmetricAlgorithm Algorithm
			{
				get
				{
					return this.m_Algo;
				}
			}
			public void GenerateSecrets(out byte[] iv, out byte[] key)
			{
				Symmetric.GenerateSecrets(this.m_Algo, out iv, out key);
			}
			public void Initialize(byte[] iv, byte[] key)
			{
				Symmetric.InitializeAlgorithm(this.m_Algo, iv, key);
			}
			/// <summary>
			/// Clear wipes the key material. Errors during cleanup are swallowed, and m_Algo is set
			/// to null so that a second Dispose does nothing; Encrypt and Decrypt must not be
			/// called after disposal.
			/// </summary>
			public void Dispose()
			{
				if (this.m_Algo != null)
				{
					try
					{
						this.m_Algo.Clear();
						((IDisposable)this.m_Algo).Dispose();
					}
					catch {}
					this.m_Algo = null;
				}
			}
			public override byte[] Encrypt(byte[] data)
			{
				return Symmetric.Encrypt(this.m_Algo, data);
			}
			public override byte[] Decrypt(byte[] data)
			{
				return Symmetric.Decrypt(this.m_Algo, data);
			}
		}

	}
}
