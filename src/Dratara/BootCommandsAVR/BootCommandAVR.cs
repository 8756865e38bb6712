using Dratara.BootCommands;
using System;
using System.Linq;
using System.Text;

namespace Dratara.BootCommandsAVR
{
	/// <summary>
	/// Stores the status of a command in the Bootloader.

	/// </summary>
	public class BootCommandsAvr : IBootCommands
    {
		public int CommandId { get; internal set; }
		public int CommandResultId { get; internal set; }

		public UnlockAvrSequence CommandUnlockSequence { get; internal set; }
		public UInt32 CommandAddress { get; internal set; }

		public int DefaultDelay { get; internal set; }					// Command specific additional delay

		/// <summary>
		/// Every frame carries a 9-byte header before any payload, so an empty command is still 9
		/// bytes.
		/// </summary>
		public Int16 TxSize { get { return (TxData != null) ? (Int16)(TxDataSize + 9) : (Int16)9; } }
		/// <summary>
		/// Answers echo the 9-byte request header before the data, so the expected answer length is
		/// RxDataSize plus 9.
		/// </summary>
		public Int16 RxSize { get { return (RxDataSize >= 0) ? (Int16)(RxDataSize + 9) : (Int16)9; } }

		public byte[] TxData { get; internal set; }
		public byte[] RxData { get; internal set; }
		public Int16 TxDataSize { get; internal set; }
		public Int16 RxDataSize { get; internal set; }

		public bool RepeatPoint { get; internal set; }

		public BootCommandsAvr()
		{
			this.CommandId = (int)CommandsAvrNames.CmdNone;
			this.CommandResultId = (int)CommandsAvrNames.CmdNone;

			CommandUnlockSequence = UnlockAvrSequence.UnlockOther;
			CommandAddress = 0;
			TxDataSize = 0;
			RxDataSize = 0;
			DefaultDelay = 0;

			TxData = null;
			RxData = null;

			RepeatPoint = true;
		}

		protected void BootCommandsAvrSet(CommandsAvrNames commandName, byte[] txData, Int16 txDataSize, Int16 rxDataSize, UInt32 address, UnlockAvrSequence unlocSequence, int defaultDelay = 0)
		{
			this.CommandId = (int)commandName;
			this.CommandResultId = (int)CommandsAvrNames.CmdNone;

			CommandAddress = address;
			CommandUnlockSequence = unlocSequence;
			TxDataSize = txDataSize;
			RxDataSize = rxDataSize;
			DefaultDelay = defaultDelay;

			TxData = txData;
			// Sized for the echoed header plus the expected data; AddAnswer replaces this buffer.
			RxData = new byte[rxDataSize + 9];

			RepeatPoint = true;
		}

		public BootCommandsAvr(CommandsAvrNames commandName, byte[] txData, Int16 txDataSize, Int16 rxDataSize, UInt32 address, UnlockAvrSequence unlocSequence, int defaultDelay = 0)
		{
			BootCommandsAvrSet(commandName, txData, txDataSize, rxDataSize, address, unlocSequence, defaultDelay);
		}

		/// <summary>
		/// Get command buffer which can be sent as it is over the connection to the bootloader
		/// 
		/// </summary>
		/// <returns>Array of bytes with the request command</returns>
		public byte[] GetTxRawBuff()
		{
			try
			{
				// A frame is built only for a real command whose size is zero, matches TxData, or
				// stands alone without TxData; otherwise null is returned.
				if (CommandId != ((int) CommandsAvrNames.CmdNone)&& (
				    (TxDataSize == 0) ||																// the TxDataSize is not set, only the command is send
				        ((TxData != null) && (TxDataSize == TxData.Length) ||						// the TxDataSize is same as the length TxData
				        ((TxData == null) && (TxDataSize > 0)))))                                       // the TxData are not set, but the TxDataSize > 0
				{
					// The frame is a 9-byte header (command, size, unlock word, address, all
					// little-endian) plus TxDataSize payload bytes only when TxData is set; e.g.
					// 16 data bytes give 25 bytes.
					byte[] rawData = new byte[TxData != null ? TxDataSize + 9 : 9];
					rawData[0] = (byte)CommandId;
					// TxDataSize goes out as the low then high byte, so 0x0110 is sent as 0x10,
					// 0x01.
					rawData[1] = (byte)(TxDataSize & 0xff);
					rawData[2] = (byte)((TxDataSize >> 8) & 0xff);
					rawData[3] = (byte)((int)CommandUnlockSequence & 0xff);
					rawData[4] = (byte)(((int)CommandUnlockSequence >> 8) & 0xff);
					rawData[5] = (byte)(CommandAddress & 0xff);
					rawData[6] = (byte)((CommandAddress >> 8) & 0xff);
					rawData[7] = (byte)((CommandAddress >> 16) & 0xff);
					rawData[8] = (byte)((CommandAddress >> 24) & 0xff);

					if (TxData != null)
					{
						for (int iter = 0; iter < TxDataSize; iter++)
						{
							rawData[9 + iter] = TxData[iter];
						}
					}

					return rawData;
				}
			}
			catch
			{
				throw;
			}
			// return default
			return null;
		}

		public int AddAnswer(byte[] answer)
		{
			// get the min buffer size of received answer and RxData
			int sizeLength = answer.Length > RxSize ? RxSize : answer.Length;
			RxData = new byte[sizeLength];

			// copy received answer into interpreter
			Array.Copy(answer, 0, RxData, 0, sizeLength);


			// parseData runs only on success, so subclasses can rely on a full, echoed answer.
			int retVal = InterpretResult();

			if (retVal == (int) CommandsAvrNames.ResSuccess)
			{
				parseData();
			}
				
			return retVal;
		}


		private int InterpretRawAnswer(byte[] rawData)
		{
			if (rawData != null && rawData.Length >= 9)
			{
				// make from answer raw data request data 
				byte[] tmp = GetTxRawBuff();

				// compare first 9 answer bytes with send command
				bool ok = true;
				for (int iter = 0; iter < 9; iter++)
				{
					if (tmp[iter] != rawData[iter])
					{
						ok = false;
						break;
					}
				}

				// get result code only when the commands are equal for that 9
				if (ok)
				{
					// Read version and reset answers carry no result byte after the header;
					// matching the echo counts as success.
					// An answer that stops after the echo has no result byte and reports CmdNone.
					if (CommandId != (int) CommandsAvrNames.CmdReadVersion && CommandId != (int) CommandsAvrNames.CmdReset)
						CommandResultId = (rawData.Length > 9) ? rawData[9] : (int) CommandsAvrNames.CmdNone;
					else
						CommandResultId = (int) CommandsAvrNames.ResSuccess;
				}
				else
				{
					// A header mismatch or a short answer reports CmdNone, the same value as
					// ResCmdUnsupported.
					CommandResultId = (int) CommandsAvrNames.CmdNone;
				}
			}
			else
			{
				CommandResultId = (int)CommandsAvrNames.CmdNone;
			}

			return CommandResultId;
		}

		/// <summary>
		/// gets infos from payload
		/// </summary>
		virtual public void parseData()
		{
		}

		public int InterpretResult()
		{
			return InterpretRawAnswer(RxData);
		}

		public override string ToString()
		{
			StringBuilder retVal = new StringBuilder();

			retVal.Append("C:");
			retVal.Append(((CommandsAvrNames)CommandId).ToString());
			retVal.Append(" R:");
			retVal.Append(((CommandsAvrNames)CommandResultId).ToString());
			retVal.Append(" Addr:");
			retVal.Append(CommandAddress.ToString("X8"));
			retVal.Append(" Unlock:");
			retVal.Append(CommandUnlockSequence.ToString());


			return retVal.ToString();
		}
    }




	public class BootCmdReadVersion : BootCommandsAvr
	{
		public UInt16 BootloaderVersion { get; private set; }
		public UInt32 DeviceId { get; private set; }
		public UInt32 PartSize { get; private set; }
		public UInt16 PageSize { get; private set; }
		public byte FuseBootEnd { get; private set; }
		public byte FuseAppEnd { get; private set; }

		public byte[] SerialNum { get; private set; }

		public BootCmdReadVersion() :
            base(CommandsAvrNames.CmdReadVersion, null, 0, (Int16) (
	            3 +     // Bootloader Version (2 bytes) and 1 further byte
                1 +     // FuseBootEnd (1 byte)
                1 +     // FuseAppEnd (1 byte)
                4 +     // PartSize (4 bytes)
                3 +     // DeviceId (3 bytes)
                2 +     // PageSize (2 bytes)
	            10),    // serial number (10 bytes) 
	            0, UnlockAvrSequence.UnlockOther, 0)
        {
            
        }

		public override void parseData()
		{
			// The payload follows the 9 echoed header bytes at the start of RxData.
			BootloaderVersion = BitConverter.ToUInt16(RxData, 9 + 0);
            FuseBootEnd = RxData[9 + 3];
            FuseAppEnd = RxData[9 + 4];
            PartSize = BitConverter.ToUInt32(RxData, 9 + 5);
            // Device ID is three bytes, assembled little-endian into the low 24 bits.
            DeviceId = (uint)(RxData[9 + 9] | RxData[9 + 10] << 8 | RxData[9 + 11]<< 16 );
            PageSize = BitConverter.ToUInt16(RxData, 9 + 12);

            SerialNum = new byte[10];
            // Ten serial number bytes start at payload offset 14, right after the 2-byte page size.
            Array.Copy(RxData, 9 + 14, SerialNum, 0, 10);
        }
		public override string ToString()
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append(base.ToString());
			retVal.AppendFormat(" Bootloader Version {0:X},", BootloaderVersion);
			retVal.AppendFormat(" Device ID {0:X},", DeviceId);
			retVal.AppendFormat(" Part size {0:X},", PartSize);
            retVal.AppendFormat(" Page Size {0:X},", PageSize);
            retVal.AppendFormat(" Fuse BootEnd {0:X},", FuseBootEnd);
            retVal.AppendFormat(" Fuse AppEnd {0:X},", FuseAppEnd);
            retVal.AppendFormat(" Serial Number {0},", SerialNum != null ? BitConverter.ToString(SerialNum) : "");
            return retVal.ToString();
		}
	}

	public class BootCmdWriteFlash : BootCommandsAvr
	{
		public BootCmdWriteFlash(UInt32 address, byte[] data) :
			base(CommandsAvrNames.CmdWriteFlash, data, (Int16) data.Length, 1, address, UnlockAvrSequence.UnlockWrite, 60)
        {
        }

		public override void parseData()
		{
		}

		public override string ToString()
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append(base.ToString());
			retVal.AppendFormat(" Size {0}", TxDataSize);
			return retVal.ToString();
		}
	}

	public class BootCmdEraseFlash : BootCommandsAvr
    {
		public BootCmdEraseFlash(UInt16 Address, Int16 Size) :
            base(CommandsAvrNames.CmdEraseFlash, null, Size, 1, Address, UnlockAvrSequence.UnlockWrite, 200)
        {
        }

		public override void parseData()
		{
		}
	}

	public class BootCmdCalculateChecksum : BootCommandsAvr
	{
		public UInt16 Checksum { get; private set; }
		
		public BootCmdCalculateChecksum(uint address, byte[] data) :
			base(CommandsAvrNames.CmdCalculateChecksum, null, 0, 3, address, UnlockAvrSequence.UnlockOther, 10)
        {
        }

		public override void parseData()
		{
			// The checksum is read little-endian after the 9 header bytes and the result byte.
			Checksum = (UInt16)((RxData[11] << 8) | RxData[10]);
		}

		public override string ToString()
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append(base.ToString());
			retVal.AppendFormat(" Checksum {0}", Checksum.ToString("X4"));
			return retVal.ToString();
		}
	}

	public class BootCmdReset : BootCommandsAvr
    {
		public BootCmdReset() :
            base(CommandsAvrNames.CmdReset, null, 0, 0, 0, UnlockAvrSequence.UnlockOther, 0)
        {
        }

		public override void parseData()
		{
		}
    }


}
