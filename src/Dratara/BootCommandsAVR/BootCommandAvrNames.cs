/*
 * Byte codes of the AVR bootloader protocol. Result and command codes overlap: ResSuccess and
 * CmdReadFlash are both 1, and CmdNone and ResCmdUnsupported are both 0xFF.
 */
namespace Dratara.BootCommandsAVR
{
	public enum CommandsAvrNames
	{
		ResSuccess = 0x01,
		ResCmdUnsupported = 0xff,
		ResAddrError = 0xfe,
		CmdReadVersion = 0x00,
		CmdReadFlash = 0x01,
		CmdWriteFlash = 0x02,
		CmdEraseFlash = 0x03,
		CmdReadEE = 0x04,
		CmdWriteEE = 0x05,
		CmdReadConfig = 0x06,
		CmdWriteConfig = 0x07,
		CmdCalculateChecksum = 0x08,
		CmdReset = 0x09,
		CmdNone = 0xff
	}

	public enum UnlockAvrSequence
	{
		UnlockOther = 0x0000,
		UnlockWrite = 0xAA55
	}
}
