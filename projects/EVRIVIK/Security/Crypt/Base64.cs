/*
 * Converts bytes and strings to and from base64 with the framework's ToBase64Transform and
 * FromBase64Transform, feeding input in blocks and collecting the output in a memory stream. The
 * ArraySegment overloads only forward array, offset and count. The string overloads pass text
 * through TextIO before and after those transforms. Decrypt wraps TryDecrypt so that a failed
 * decode hands back the input unchanged. CreateBase64String lays text out in lines, and
 * AdjustCharset and RestoreCharset swap five characters for substitutes and back.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using EVRIVIK.Common;

namespace EVRIVIK.Security.Crypt {
	using IO;

	/// <summary>
	/// Simple methods for base64 en/de-coding
	/// </summary>
	public static class Base64 {
		/// <summary>
		/// Encrypts bytes to base64-encoded bytes
		/// </summary>
		public static byte[] Encrypt( ArraySegment<byte> data ) {
			return Encrypt( data.Array, data.Offset, data.Count );
		}

		/// <summary>
		/// Encrypts bytes to base64-encoded bytes
		/// </summary>
		public static byte[] Encrypt( byte[] data, int start = 0, int length = -1 ) {
			ArraySegment<byte> buff = data.ToSegment( start, length );

			// When the selected range holds nothing, the same array that came in is returned as
			// is, not an encoded copy.
			if( buff.IsNullOrEmpty() )
				return data;

			using( ToBase64Transform base64Transform = new ToBase64Transform() ) {
				using( MemoryStream fsBase64Transformed = new MemoryStream() ) {
					// One reusable output block for TransformBlock. The transform takes 3 input
					// bytes and yields 4 characters.
					byte[] result = new byte[ base64Transform.OutputBlockSize ];

					var blocks = buff.SplitInBuffers( base64Transform.InputBlockSize );

					foreach( var block in blocks ) {
						// Full blocks go through TransformBlock, and a shorter last block goes
						// through TransformFinalBlock, which adds "=" padding. For example, a
						// 7-byte input split as 3, 3 and 1 gives 4 + 4 + 4 = 12 bytes, the last
						// group ending in "==".
						if ( block.Count == base64Transform.InputBlockSize ) {
							int rlen = base64Transform.TransformBlock( block.Array, block.Offset, block.Count, result, 0 );
							fsBase64Transformed.Write( result, 0, rlen );
						}
						else {
							byte[] tresult = base64Transform.TransformFinalBlock( block.Array, block.Offset, block.Count );
							fsBase64Transformed.Write( tresult, 0, tresult.Length );
						}
					}
					base64Transform.Clear();
					fsBase64Transformed.Flush();

					return fsBase64Transformed.ToArray();
				}
			}
		}

		/// <summary>
		/// Decrypts base64-encrypted bytes to binary array
		/// </summary>
		public static byte[] TryDecrypt( ArraySegment<byte> data ) {
			return TryDecrypt( data.Array, data.Offset, data.Count );
		}

		/// <summary>
		/// Decrypts base64-encrypted bytes to binary array
		/// </summary>
		public static byte[] TryDecrypt( byte[] data, int start = 0, int length = -1 ) {

			ArraySegment<byte> buff = data.ToSegment( start, length );

			if( buff.IsNullOrEmpty() )
				return data;

			// IgnoreWhiteSpaces lets the transform skip spaces and line breaks, such as those
			// CreateBase64String inserts. The transform carries incomplete groups over between
			// calls, so rlen, not the block size, gives the bytes actually produced.
			using( FromBase64Transform base64Transform = new FromBase64Transform( FromBase64TransformMode.IgnoreWhiteSpaces ) ) {
				using( MemoryStream fsBase64Transformed = new MemoryStream() ) {
					byte[] result = new byte[ base64Transform.OutputBlockSize ];

					// we read data within segments of 4 input characters
					var blocks = buff.SplitInBuffers( 4 );

					foreach( ArraySegment<byte> block in blocks ) {
						if ( block.Count == 4 ) {
							int rlen = base64Transform.TransformBlock( block.Array, block.Offset, block.Count, result, 0 );
							fsBase64Transformed.Write( result, 0, rlen );
						}
						else {
							// Only a last block shorter than four bytes reaches
							// TransformFinalBlock. When the length is a multiple of four, every
							// block goes through TransformBlock.
							byte[] tresult = base64Transform.TransformFinalBlock( block.Array, block.Offset, block.Count );
							fsBase64Transformed.Write( tresult, 0, tresult.Length );
						}
					}
					base64Transform.Clear();
					fsBase64Transformed.Flush();

					return fsBase64Transformed.ToArray();
				}
			}
		}


		/// <summary>
		/// Decrypts base64-encrypted bytes to binary array
		/// </summary>
		public static byte[] Decrypt( ArraySegment<byte> data ) {
			return Decrypt( data.Array, data.Offset, data.Count );
		}

		/// <summary>
		/// Decrypts base64-encrypted bytes to binary array
		/// </summary>
		public static byte[] Decrypt( byte[] data, int start = 0, int length = -1 ) {
			// Any exception from decoding, for example on text that is not base64, is swallowed,
			// and the raw input comes back instead. Callers cannot tell a decoded result from an
			// undecodable one.
			try {
				return TryDecrypt( data, start, length );
			}
			catch {
				return data;
			}
		}

		/// <summary>
		/// Encrypts bytes to base64-string
		/// </summary>
		public static string BufferToString( ArraySegment<byte> buffer ) {
			return BufferToString( buffer.Array, buffer.Offset, buffer.Count );
		}
		
		/// <summary>
		/// Encrypts bytes to base64-string
		/// </summary>
		public static string BufferToString( byte[] buffer, int start = 0, int length = -1 ) {
			byte[] outBuff = Encrypt( buffer, start, length );
			return TextIO.StringFromBytes( outBuff );
		}

		/// <summary>
		/// Decrypts base64-encrypted string to byte array
		/// </summary>
		public static byte[] StringToBuffer( string data ) {
			byte[] tmpBuff = TextIO.BytesFromString( data );
			return Decrypt( tmpBuff );
		}

		/// <summary>
		/// Encrypts string to base64-string
		/// </summary>
		public static string Encrypt( string strData ) {
			return BufferToString( TextIO.BytesFromString( strData ) );
		}
		/// <summary>
		/// Decrypts base64-string to string
		/// </summary>
		public static string Decrypt( string strData ) {
			return TextIO.StringFromBytes( StringToBuffer( strData ) );
		}

		public static string CreateBase64String( ArraySegment<byte> data ) {
			return CreateBase64String( data.Array, data.Offset, data.Count );
		}
		/// <summary>
		/// Reads the input 64 bytes at a time and appends each chunk as its own line. For example,
		/// 150 bytes give lines of 64, 64 and 22. An empty input yields an empty string.
		/// </summary>
		public static string CreateBase64String( byte[] data, int start = 0, int length = -1 ) {
			StringBuilder sb = new StringBuilder();
			const int bsize = 64;
			byte[] buff = new byte[ bsize ];

			using( Stream s = BinaryIO.BuildStream( data, start, length ) ) {
				int len = 0;
				// The loop stops at the first read shorter than 64, and that remainder is handled
				// below.
				while ( ( len = s.Read( buff, 0, buff.Length ) ) == bsize ) {
					string line = TextIO.StringFromBytes( buff );
					sb.AppendLine( line );
				}
				if ( len > 0 ) {
					// The partial chunk is copied into an exact-size array so that stale bytes
					// left in buff from the previous read are not emitted.
					byte[] buff2 = new byte[ len ];

					Array.Copy( buff, buff2, len );

					string line = TextIO.StringFromBytes( buff2 );
					sb.AppendLine( line );
				}
				return sb.ToString();
			}
		}
		public static string CreateBase64String( string data ) {
			return CreateBase64String( TextIO.BytesFromString( data ), 0, -1 );
		}

		public static byte[] CreateBase64Buffer( ArraySegment<byte> data ) {
			return CreateBase64Buffer( data.Array, data.Offset, data.Count );
		}
		public static byte[] CreateBase64Buffer( byte[] data, int start = 0, int length = -1 ) {
			return TextIO.BytesFromString( CreateBase64String( data, start, length ) );
		}

		public static string EncryptToString( ArraySegment<byte> data ) {
			return EncryptToString( data.Array, data.Offset, data.Count );
		}
		public static string EncryptToString( byte[] data, int start = 0, int length = -1 ) {
			// The input is base64-encoded once, and CreateBase64String then only breaks that
			// encoded text into lines. It is not encoded a second time.
			return CreateBase64String( Encrypt( data, start, length ) );
		}
		public static string EncryptToString( string strData ) {
			return EncryptToString( TextIO.BytesFromString( strData ) );
		}

		/// <summary>
		/// Replaces usual e.g. html-unfriendly characters in base64-encoded string
		/// with their html-friendly equivalents
		/// </summary>
		/// <remarks>
		/// Space - $
		/// plus  - _
		/// slash - ~
		/// backslash - *
		/// equal sign - ^
		/// </remarks>
		public static string AdjustCharset( string base64 ) {
			if( base64.IsNullOrEmpty() )
				return base64;

			// None of the five substitute characters is in the base64 alphabet, so for genuine
			// base64 text RestoreCharset reverses this mapping exactly.
			base64 = base64.Replace( ' ', '$' );
			base64 = base64.Replace( '+', '_' );
			base64 = base64.Replace( '/', '~' );
			base64 = base64.Replace( '\\', '*' );
			base64 = base64.Replace( '=', '^' );

			return base64;
		}

		/// <summary>
		/// Restores all previously replaced symbols in
		/// base64-encoded string
		/// </summary>
		public static string RestoreCharset( string base64 ) {
			if( base64.IsNullOrEmpty() )
				return base64;

			base64 = base64.Replace( '$', ' ' );
			base64 = base64.Replace( '_', '+' );
			base64 = base64.Replace( '~', '/' );
			base64 = base64.Replace( '*', '\\' );
			base64 = base64.Replace( '^', '=' );

			return base64;
		}
	}
}
