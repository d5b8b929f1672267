using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Evrivik.IO
{
	/// <summary>
	/// Implementation of a RijndaelManaged symmetric encryption stream.
	/// </summary>
	public class EncryptedStream : IDisposable
	{
		private string _key = "";
		private MemoryStream _stream = new MemoryStream();
		private byte[] _md5Key = new byte[16];
		private BinaryWriter _writeStream;
		private BinaryReader _readStream;
		
		
		/// <summary>
		/// Get or set decryption key. Key is automatically updated when set.
		/// </summary>
		public string Key
		{
			get
			{
				return (_key);
			}

			set
			{
				_key = value;
				UpdateKey();

				return;
			}
		}


		/// <summary>
		/// Get the current data in encrypted form.
		/// </summary>
		public byte[] EncryptedData
		{
			get
			{
				byte[] d = _stream.GetBuffer();
				byte[] data = new byte[_stream.Length];

				Array.Copy(d, 0, data, 0, _stream.Length);

				RijndaelManaged rm = new RijndaelManaged();
				rm.Mode = CipherMode.ECB;
				rm.Key = _md5Key;
				ICryptoTransform transform = rm.CreateEncryptor();

				byte[] transData = transform.TransformFinalBlock(data, 0, data.Length);
				transform.Dispose();

				return (transData);
			}
		}


		/// <summary>
		/// Create a new encryption stream with a key.
		/// </summary>
		/// <param name="key">Key string.</param>
		public EncryptedStream(string key)
		{
			_key = key;
			_writeStream = new BinaryWriter(_stream);

			this.UpdateKey();

			return;
		}


		/// <summary>
		/// Create a new decryption stream with a key and input data.
		/// </summary>
		/// <param name="key">Key string.</param>
		/// <param name="input">Data to decrypt.</param>
		public EncryptedStream(string key, byte[] input)
		{
			_key = key;
			this.UpdateKey();

			RijndaelManaged rm = new RijndaelManaged();
			rm.Mode = CipherMode.ECB;
			rm.Key = _md5Key;
			ICryptoTransform transform = rm.CreateDecryptor();

			byte[] data = transform.TransformFinalBlock(input, 0, input.Length);
			transform.Dispose();

			_stream = new MemoryStream();
			_stream.Write(data, 0, data.Length);
			_stream.Position = 0;
			_writeStream = new BinaryWriter(_stream);
			_readStream = new BinaryReader(_stream);

			return;
		}


		/// <summary>
		/// Write long into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(long value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write unsigned long into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(ulong value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write int into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(int value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write unsigned int into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(uint value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write short into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(short value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write unsigned short into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(ushort value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write byte into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(byte value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write signed byte into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(sbyte value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write float into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(float value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write double into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(double value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write string into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(string value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write char into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(char value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write decimal into the stream.
		/// </summary>
		/// <param name="value">Value to write.</param>
		public void Write(Decimal value)
		{
			_writeStream.Write(value);
		}


		/// <summary>
		/// Write byte array into the stream.
		/// </summary>
		/// <param name="buffer">Value to write.</param>
		public void Write(byte[] buffer)
		{
			_writeStream.Write(buffer);
		}


		/// <summary>
		/// Write char array into the stream.
		/// </summary>
		/// <param name="buffer">Value to write.</param>
		public void Write(char[] buffer)
		{
			_writeStream.Write(buffer);
		}


		/// <summary>
		/// Read byte from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public byte ReadByte()
		{
			return(_readStream.ReadByte());
		}


		/// <summary>
		/// Read boolean from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public bool ReadBoolean()
		{
			return(_readStream.ReadBoolean());
		}


		/// <summary>
		/// Read byte array from the stream.
		/// </summary>
		/// <param name="count">Size of array to read.</param>
		/// <returns>Array read.</returns>
		public byte[] ReadBytes(int count)
		{
			return(_readStream.ReadBytes(count));
		}


		/// <summary>
		/// Read char from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public char ReadChar()
		{
			return(_readStream.ReadChar());
		}


		/// <summary>
		/// Read char array from the stream.
		/// </summary>
		/// <param name="count">Size of array to read.</param>
		/// <returns>Array read.</returns>
		public char[] ReadChars(int count)
		{
			return (_readStream.ReadChars(count));
		}


		/// <summary>
		/// Read decimal from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public decimal ReadDecimal()
		{
			return (_readStream.ReadDecimal());
		}


		/// <summary>
		/// Read double from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public double ReadDouble()
		{
			return (_readStream.ReadDouble());
		}


		/// <summary>
		/// Read short from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public short ReadInt16()
		{
			return (_readStream.ReadInt16());
		}


		/// <summary>
		/// Read int from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public int ReadInt32()
		{
			return (_readStream.ReadInt32());
		}


		/// <summary>
		/// Read long from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public long ReadInt64()
		{
			return (_readStream.ReadInt64());
		}


		/// <summary>
		/// Read signed byte from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public sbyte ReadSByte()
		{
			return (_readStream.ReadSByte());
		}


		/// <summary>
		/// Read float from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public float ReadSingle()
		{
			return (_readStream.ReadSingle());
		}


		/// <summary>
		/// Read string from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public string ReadString()
		{
			return (_readStream.ReadString());
		}


		/// <summary>
		/// Read unsigned short from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public ushort ReadUInt16()
		{
			return (_readStream.ReadUInt16());
		}


		/// <summary>
		/// Read unsigned int from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public uint ReadUInt32()
		{
			return (_readStream.ReadUInt32());
		}


		/// <summary>
		/// Read unsigned long from the stream.
		/// </summary>
		/// <returns>Value read.</returns>
		public ulong ReadUInt64()
		{
			return (_readStream.ReadUInt64());
		}
		
		
		/// <summary>
		/// Closes the internal required streams.
		/// </summary>
		public void Close()
		{
			_writeStream.Close();
			if (_readStream != null)
			{
				_readStream.Close();
			}
			_stream.Close();
		}


		private void UpdateKey()
		{
			_md5Key = new MD5CryptoServiceProvider().ComputeHash(Encoding.ASCII.GetBytes(_key), 0, _key.Length);
			return;
		}


		public void Dispose()
		{
			this.Close();
		}
	}
}
