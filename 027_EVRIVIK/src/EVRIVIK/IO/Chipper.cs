using System;
using System.Threading;
using System.Windows.Forms;
using Evrivik.IO.Usb;

namespace Evrivik.IO
{
	public struct ChipperCommand
	{
		private ChipperCommandType _command;		// Command type to perform
		private ushort _sector;						// Sector to use for command
		private ushort _address;					// Starting address for commands;
		private ushort _size;						// Size of command.
		private ushort _checksum;					// Checksum of command.

		/// <summary>
		/// Get or set command type.
		/// </summary>
		public ChipperCommandType Command
		{
			get
			{
				return (_command);
			}

			set
			{
				_command = value;
				return;
			}
		}


		/// <summary>
		/// Get or set sector number.
		/// </summary>
		public ushort Sector
		{
			get
			{
				return (_sector);
			}

			set
			{
				_sector = value;
				return;
			}
		}


		/// <summary>
		/// Get or set starting address for commands.
		/// </summary>
		public ushort Address
		{
			get
			{
				return (_address);
			}

			set
			{
				_address = value;
				return;
			}
		}


		/// <summary>
		/// Get or set command size.
		/// </summary>
		public ushort Size
		{
			get
			{
				return (_size);
			}

			set
			{
				_size = value;
				return;
			}
		}


		/// <summary>
		/// Get or set checksum.
		/// </summary>
		public ushort Checksum
		{
			get
			{
				return (_checksum);
			}

			set
			{
				_checksum = value;
				return;
			}
		}
	}
		
	/// <summary>
	/// Usb chipper.
	/// </summary>
	public class Chipper
	{
		private UsbConnection _con;				// Connection to chipper.
		private bool _australianChipper;		// Local Australian chipper flag.

		/// <summary>
		/// Default chipper interface constructor.
		/// </summary>
		public Chipper()
		{
			_australianChipper = false;

			return;
		}


		/// <summary>
		/// Chipper interface constructor.
		/// </summary>
		/// <param name="aussie">True if dealing with Australian chipper.</param>
		public Chipper(bool aussie)
		{
			_australianChipper = aussie;

			return;
		}


		/// <summary>
		/// Open connection to chipper.
		/// </summary>
		public void Open()
		{
			_con = new UsbConnection("Ezusb-0");

			try
			{
				_con.Open();
			}
			catch
			{
				_con = new UsbConnection("Ezusb-1");

				try
				{
					_con.Open();
				}
				catch
				{
					_con = new UsbConnection("Ezusb-2");

					try
					{
						_con.Open();
					}
					catch
					{
						_con = new UsbConnection("Auchpr-0");

						try
						{
							_con.Open();
						}
						catch
						{
							_con = new UsbConnection("Auchpr-1");

							try
							{
								_con.Open();
							}
							catch
							{
								_con = new UsbConnection("Auchpr-2");
								_con.Open();
							}
						}
					}
				}
			}

			if (_con.PipeCount != 14)
			{
				throw (new Exception("Invalid number of pipes."));
			}

			return;
		}


		/// <summary>
		/// Closes connection to chipper.
		/// </summary>
		public void Close()
		{
			_con.Close();

			return;
		}


		/// <summary>
		/// Enable dancing lights.
		/// </summary>
		/// <param name="enable">True to enable.</param>
		public void EnableDancingLights(bool enable)
		{
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.Lights;
			c.Sector = (enable == true) ? (ushort) 0x0100 : (ushort) 0;

			Console.WriteLine("Dancing Lights");
			this.SendCommand(c, 0);

			return;
		}


		/// <summary>
		/// Check chipper ID.
		/// </summary>
		/// <returns>true if ID OK.</returns>
		public bool CheckId()
		{
			ushort id;
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.GetId;
			c.Sector = 0;

			Console.WriteLine("Check ID");
			this.SendCommand(c, 0);

			id = _con.ReadUInt16(7);
			switch (id)
			{
				case 0xAD01:
				case 0xAD20:
				case 0xD501:
				case 0xD620:
				case 0xF120:
					return (true);
			}

			return (false);
		}


		/// <summary>
		/// Get chipper ID.
		/// </summary>
		/// <returns>Chipper ID.</returns>
		public ushort GetId()
		{
			ushort id;
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.GetId;
			c.Sector = 0;

			Console.WriteLine("Get ID");
			this.SendCommand(c, 0);

			id = _con.ReadUInt16(7);
			return (id);
		}


		/// <summary>
		/// Turns off small size flag.
		/// </summary>
		public void SetSmallSizeOff()
		{
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.SmallSizeOff;
			c.Sector = 0;

			Console.WriteLine("Small Size Off");
			this.SendCommand(c, 0);
            Thread.Sleep(400);

			return;
		}


		/// <summary>
		/// Turns the power on.
		/// </summary>
		public void TurnPowerOn()
		{
			ushort return_val = 0;
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.PowerOn;
			c.Sector = 0;

			Console.WriteLine("Power On");
			this.SendCommand(c, 0);

			while ((return_val != 0x01c3) && (return_val != 0x00C3))
			{
				return_val = _con.ReadUInt16(7);
			}
            Thread.Sleep(400);

			return;
		}


		/// <summary>
		/// Turns the power off.
		/// </summary>
		public void TurnPowerOff()
		{
			ushort return_val = 0;
			ChipperCommand c = new ChipperCommand();

			c.Command = ChipperCommandType.PowerOff;
			c.Sector = 0;

			Console.WriteLine("Power Off");
			this.SendCommand(c, 0);

			while ((return_val != 0x01c4) && (return_val != 0x00C4))
			{
				return_val = _con.ReadUInt16(7);
			}

			return;
		}


		/// <summary>
		/// Enable small sector size.
		/// </summary>
		/// <param name="enable">True to enable.</param>
		public void EnableSmallSize(bool enable)
		{
			ChipperCommand c = new ChipperCommand();

			c.Command = (enable == false) ? ChipperCommandType.SmallSizeOff : ChipperCommandType.SmallSizeOn;

			Console.WriteLine("Small Size: {0}", enable);
			this.SendCommand(c, 0);

			return;
		}


		/// <summary>
		/// Reads chip bank.
		/// </summary>
		/// <param name="bank">Bank to read data on.</param>
		/// <param name="group">Select currently always 0.</param>
		/// <param name="address">Read start address.</param>
		/// <param name="length">Amount to read.</param>
		/// <returns>Bank data.</returns>
		public byte[] ReadBank(ushort bank, ushort group, ushort address, ushort length)
		{
			Console.WriteLine("Reading Bank {0}, Group {1}, Address {2:X4}, Length {3:X4}", bank, group, address, length);

			ChipperCommand c = new ChipperCommand();
			ushort len = length;

			c.Command = ChipperCommandType.ReadBank;
			c.Sector = (ushort) (((bank & 0xFF) << 8) | (group & 0xFF));
			
			address = this.SwapUInt16(address);
			len = this.SwapUInt16(len);

			c.Address = address;
			c.Size = len;

			this.SendCommand(c, 0);

			return (_con.ReadBytes(8, length));
		}


		/// <summary>
		/// Reads entire chip based on type.
		/// </summary>
		/// <param name="binaryType">Type of binary.</param>
		/// <param name="group">Group select.</param>
		/// <returns>Binary read.</returns>
		public byte[] ReadChip(int binaryType, ushort group)
		{
			byte[] buffer = null;

			this.TurnPowerOn();

			if (this.CheckId() == false)
			{
				this.TurnPowerOff();
				throw (new Exception("ID Verification failed."));
			}

			this.EnableSmallSize(false);
			
			switch (binaryType)
			{
				case 1:
					buffer = this.ReadBank(1, group, 8192, 57344);
					break;

				case 3:
					buffer = new byte[90112];
					Array.Copy(ReadBank(1, group, 8192, 32768), 0, buffer, 0, 32768);
					Array.Copy(ReadBank(8, group, 8192, 57344), 0, buffer, 32768, 57344);
					break;

				case 4:
					buffer = new byte[114688];
					Array.Copy(ReadBank(1, group, 8192, 57344), 0, buffer, 0, 57344);
					Array.Copy(ReadBank(8, group, 8192, 57344), 0, buffer, 57344, 57344);
					break;

				case 5:
					buffer = new byte[221184];
					Array.Copy(ReadBank(0, group, 8192, 57344), 0, buffer, 0, 57344);
					Array.Copy(ReadBank(1, group, 8192, 49152), 0, buffer, 57344, 49152);
					Array.Copy(ReadBank(8, group, 8192, 57344), 0, buffer, 163840, 57344);
					Array.Copy(ReadBank(9, group, 8192, 57344), 0, buffer, 106496, 57344);
					break;
			}

			this.TurnPowerOff();
			this.EnableDancingLights(true);

			return (buffer);
		}


		/// <summary>
		/// Erases entire chip.
		/// </summary>
		public void EraseChip()
		{
			ushort return_val = 0;
			ChipperCommand c = new ChipperCommand();

			this.TurnPowerOn();

			if (this.CheckId() == false)
			{
				this.TurnPowerOff();
				throw (new Exception("ID Verification failed."));
			}

			c.Command = ChipperCommandType.EraseChip;
			this.SendCommand(c, 0);

			while ((return_val != 0x01F5) && (return_val != 0x00F5))
			{
				try
				{
					return_val = _con.ReadUInt16(7);
				}
				catch
				{
				}
			}

			this.TurnPowerOff();
			return;
		}


		/// <summary>
		/// Erases chip bank.
		/// </summary>
		/// <param name="bank">Bank to erase.</param>
		/// <param name="group">Group to erase.</param>
		public void EraseBank(ushort bank, ushort group)
		{
			ushort return_val = 0;

			Console.WriteLine("Erasing Bank {0}, Group {1}", bank, group);

			ChipperCommand c = new ChipperCommand();
			c.Command = ChipperCommandType.EraseBank;
			c.Sector = (ushort) (((bank & 0xFF) << 8) | (group & 0xFF));
			this.SendCommand(c, 0);
			
			while ((return_val != 0x01F4) && (return_val != 0x00F4))
			{
				return_val = _con.ReadUInt16(7);
			}

			if (return_val == 0x00f4)
			{
				throw (new Exception("Bank Erase Failed"));
			}

			Console.WriteLine("Erase Ok {0:X4}", return_val);

			return;
		}


		/// <summary>
		/// Verifies an image.
		/// </summary>
		/// <param name="image">Expected image.</param>
		/// <param name="verify">Actual image.</param>
		public void Verify(byte[] image, byte[] verify)
		{
			if (image.Length != verify.Length)
			{
				throw (new Exception("Length mismatch."));
			}

			for (int i = 0; i < verify.Length; ++i)
			{
				if (image[i] != verify[i])
				{
					throw (new Exception(string.Format("Mismatch at {0:X4}: {1:X2} != {2:X2}", i, image[i], verify[i])));
				}
			}

			return;
		}


		/// <summary>
		/// Makes chip an Australian Chip.
		/// </summary>
		/// <param name="progress">ProgressBar to display prgress.</param>
		public void MakeAussie(ProgressBar progress)
		{
			if (progress != null)
			{
				progress.Minimum = 0;
				progress.Maximum = 5;
				progress.Value = 0;
			}
			else
			{
				progress = new ProgressBar();
			}

			this.TurnPowerOn();
            Thread.Sleep(400);

			if (this.CheckId() == false)
			{
				this.TurnPowerOff();
				throw (new Exception("ID Verification failed."));
			}

			this.EraseBank(0, 0);
			progress.Value++;
			this.EraseBank(1, 0);
			progress.Value++;
			this.EraseBank(0x08, 0);
			progress.Value++;
			this.EraseBank(0x09, 0);
			progress.Value++;

			this.SetSmallSizeOff();
			this.BurnBank(0x09, 0, 0xFEFF, new byte[] {0x65});
			progress.Value++;

			this.TurnPowerOff();
			return;
		}


		/// <summary>
		/// Writes binary to chip.
		/// </summary>
		/// <param name="image">Image to write.</param>
		/// <param name="binaryType">Type of binary.</param>
		/// <param name="group">Bank group.</param>
		/// <param name="progress">Progress bar.</param>
		public void BurnChip(byte[] image, int binaryType, ushort group, ProgressBar progress)
		{
			this.TurnPowerOn();
            Thread.Sleep(400);

			if (this.CheckId() == false)
			{
				this.TurnPowerOff();
				throw (new Exception("ID Verification failed."));
			}

			if (progress != null)
			{
				progress.Minimum = 0;
				progress.Maximum = 12;
				progress.Value = 0;
			}
			else
			{
				progress = new ProgressBar();
			}

			if (_australianChipper == true)
			{
				if (this.ReadBank(0x09, 0, 0xFEFF, 1)[0] != 0x65)
				{
					throw (new Exception("This is not a Contoso Chip"));
				}
			}

			this.EraseBank(0, group);
			progress.Value++;
			this.EraseBank(1, group);
			progress.Value++;
			this.EraseBank(0x08, group);
			progress.Value++;
			this.EraseBank(0x09, group);
			progress.Value++;
		
			this.SetSmallSizeOff();

			if (_australianChipper == true)
			{
				this.BurnBank(0x09, 0, 0xFEFF, new byte[] {0x65});
			}

			if (binaryType == 1)
			{
				byte[] data = new byte[57344];
				Array.Copy(image, 0, data, 0, 0xE000);

				this.BurnBank(1, group, 8192, data);
				progress.Value++;
				this.Verify(data, this.ReadBank(1, group, 8192, 57344));
				progress.Value++;

				this.TurnPowerOff();
				this.TurnPowerOn();

				this.BurnBank(0, group, 8192, data);
				progress.Value++;
				this.Verify(data, this.ReadBank(0, group, 8192, 57344));
				progress.Value++;

				byte[] data2 = new byte[57343];
				Array.Copy(image, 0, data2, 0, 0xdfff);

				this.BurnBank(8, group, 8192, data2);
				progress.Value++;
				this.Verify(data2, this.ReadBank(8, group, 8192, 57343));
				progress.Value++;

				byte[] data3 = new byte[57087];
				Array.Copy(image, 0, data3, 0, 0xdeff);

				this.BurnBank(9, group, 8192, data3);
				progress.Value++;
				this.Verify(data3, this.ReadBank(9, group, 8192, 57087));
				progress.Value++;
			}

			if (binaryType == 2)
			{
				byte[] data = new byte[57343];
				Array.Copy(image, 0xC000, data, 0, 40960);
				Array.Copy(image, 0, data, 40960, 16383);

				this.BurnBank(8, group, 8192, data);
				progress.Value++;
				this.Verify(data, this.ReadBank(8, group, 8192, 57343));
				progress.Value++;

				this.BurnBank(0, group, 8192, data);
				progress.Value++;
				this.Verify(data, this.ReadBank(0, group, 8192, 57343));
				progress.Value++;

				byte[] data2 = new byte[32768];
				Array.Copy(image, 16384, data2, 0, 32768);

				this.BurnBank(1, group, 8192, data2);
				progress.Value++;
				this.Verify(data2, this.ReadBank(1, group, 8192, 32768));
				progress.Value++;

				this.BurnBank(9, group, 8192, data2);
				progress.Value++;
				this.Verify(data2, this.ReadBank(9, group, 8192, 32768));
				progress.Value++;
			}

			if (binaryType == 3)
			{
				byte[] data = new byte[32768];
				Array.Copy(image, 0, data, 0, 32768);

				this.BurnBank(1, group, 8192, data);
				progress.Value += 2;
				this.Verify(data, this.ReadBank(1, group, 8192, 32768));
				progress.Value += 2;

				this.TurnPowerOff();
				this.TurnPowerOn();

				byte[] data2 = new byte[57343];
				Array.Copy(image, 32768, data2, 0, 57343);

				this.BurnBank(8, group, 8192, data2);
				progress.Value += 2;
				this.Verify(data2, this.ReadBank(8, group, 8192, 57343));
				progress.Value += 2;
			}

			if (binaryType == 4)
			{
				byte[] data = new byte[57344];
				Array.Copy(image, 0, data, 0, 57344);

				this.BurnBank(1, group, 8192, data);
				progress.Value += 2;
				this.Verify(data, this.ReadBank(1, group, 8192, 57344));
				progress.Value += 2;

				this.TurnPowerOff();
				this.TurnPowerOn();

				byte[] data2 = new byte[57343];
				Array.Copy(image, 57344, data2, 0, 57343);

				this.BurnBank(8, group, 8192, data2);
				progress.Value += 2;
				this.Verify(data2, this.ReadBank(8, group, 8192, 57343));
				progress.Value += 2;
			}

			if (binaryType == 5)
			{
				byte[] bank0 = new byte[57344];
				byte[] bank1 = new byte[49152];
				byte[] bank8 = new byte[57343];
				byte[] bank9 = new byte[57087];

				Array.Copy(image, 0, bank0, 0, 57344);
				Array.Copy(image, 57344, bank1, 0, 49152);
				Array.Copy(image, 163840, bank8, 0, 57343);
				Array.Copy(image, 106496, bank9, 0, 57087);

				this.BurnBank(1, group, 8192, bank1);
				progress.Value++;

				this.TurnPowerOff();
				this.TurnPowerOn();

				this.BurnBank(8, group, 8192, bank8);
				progress.Value++;

				this.BurnBank(0, group, 8192, bank0);
				progress.Value++;

				this.BurnBank(9, group, 8192, bank9);
				progress.Value++;

				this.Verify(bank0, this.ReadBank(0, group, 8192, 57344));
				progress.Value++;
				this.Verify(bank1, this.ReadBank(1, group, 8192, 49152));
				progress.Value++;
				this.Verify(bank8, this.ReadBank(8, group, 8192, 57343));
				progress.Value++;
				this.Verify(bank9, this.ReadBank(9, group, 8192, 57087));
				progress.Value++;
			}

			this.TurnPowerOff();
			return;
		}


		/// <summary>
		/// Burns a bank with data.
		/// </summary>
		/// <param name="bank">Bank to burn.</param>
		/// <param name="group">Bank group.</param>
		/// <param name="address">Start address.</param>
		/// <param name="image">Data to burn.</param>
		public void BurnBank(ushort bank, ushort group, ushort address, byte[] image)
		{
			Console.WriteLine("Burning Bank {0}, Group {1}, Address {2:X4}, Length {3:X4}", bank, group, address, image.Length);

			ushort return_val = 0;
			ChipperCommand c = new ChipperCommand();
			ushort len = (ushort) image.Length;

			c.Command = ChipperCommandType.BurnBank;
			c.Sector = (ushort) (((bank & 0xFF) << 8) | (group & 0xFF));
			
			address = this.SwapUInt16(address);
			len = this.SwapUInt16(len);

			c.Address = address;
			c.Size = len;

			this.SendCommand(c, 0);
			_con.Write(1, image);

			while ((return_val != 0x01F2) && (return_val != 0x00F2))
			{
				return_val = _con.ReadUInt16(7);
			}

			if (return_val == 0x00f2)
			{
				throw (new Exception("Failed to burn bank."));
			}

			return;
		}


		private ushort SwapUInt16(ushort val)
		{
			return ((ushort) (((val & 0xFF00) >> 8) | ((val & 0x00FF) << 8)));
		}


		/// <summary>
		/// Sends command to chipper.
		/// </summary>
		/// <param name="cmd">Command to send.</param>
		/// <param name="pipe">Chipper pipe to send command.</param>
		public void SendCommand(ChipperCommand cmd, int pipe)
		{
			byte[] buff = new byte[10];

			byte[] word1 = BitConverter.GetBytes((ushort) cmd.Command);
			buff[0] = word1[0];
			buff[1] = word1[1];

			byte[] word2 = BitConverter.GetBytes(cmd.Sector);
			buff[2] = word2[0];
			buff[3] = word2[1];

			byte[] word3 = BitConverter.GetBytes(cmd.Address);
			buff[4] = word3[0];
			buff[5] = word3[1];

			byte[] word4 = BitConverter.GetBytes(cmd.Size);
			buff[6] = word4[0];
			buff[7] = word4[1];

			byte[] word5 = BitConverter.GetBytes(cmd.Checksum);
			buff[8] = word5[0];
			buff[9] = word5[1];

			_con.Write(pipe, buff);
			return;
		}
	}
}
