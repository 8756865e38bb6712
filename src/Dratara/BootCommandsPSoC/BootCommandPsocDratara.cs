/*
 * Codes for a PSoC bootloader protocol. They cover status bytes, command bytes (including entries
 * at 0x60 and 0x61), results raised locally above 0xFF, checksum kinds, and frame start and stop
 * bytes.
 */
using Dratara.BootCommands;

namespace Dratara.BootCommandsPSoC
{
    public enum CommandsPSocNames
    {
        ResOK = 0x00,
        /// <summary>
        /// Alias of ResOK, so both names have the value 0 and converting the value to text may give
        /// either name.
        /// </summary>
        SUCCESS = ResOK,
        ResErrVerify = 0x02,
        ResErrLength = 0x03,
        ResErrData = 0x04,
        ResErrCmd = 0x05,
        ResErrDevice = 0x06,
        ResErrVersion = 0x07,
        ResErrChecksum = 0x08,
        ResErrArray = 0x09,
        ResErrRow = 0x0a,
        ResErrApp = 0x0c,
        ResErrActive = 0x0d,
        ResErrUnk = 0x0f,
        CmdVerifyChecksum = 0x31,
        CmdGetFlashSize = 0x32,
        CmdGetAppStatus = 0x33,
        CmdEraseRow = 0x34,
        CmdSync = 0x35,
        CmdSetActiveApp = 0x36,
        CmdSendData = 0x37,
        CmdEnterBootloader = 0x38,
        CmdProgramRow = 0x39,
        CmdGetRowChecksum = 0x3a,
        CmdExitBootloader = 0x3b,
        CmdGetMetadata = 0x3c,
        CmdVerifyRow = 0x45,
        CmdDrataraGetSignature = 0x60,
        CmdDrataraDecryptAndProgram = 0x61,
        /// <summary>
        /// Lies inside the byte range, unlike the local results below.
        /// </summary>
        CmdNone = 0xff,
        /// <summary>
        /// Results raised by this library, not by a bootloader: above 0xFF, so no status byte can
        /// equal them.
        /// </summary>
        CmdInvalid = 0x100,
        CmdInvalidRcvBuffNull = 0x101,
        CmdInvalidMessageTooSmall = 0x102,
        CmdInvalidCheckChecksumMismatch = 0x103
    }

    /// <summary>
    /// Selects between a plain sum and a CRC-16 checksum.
    /// </summary>
    public enum CommandCheckSumType
    {
        Sum = 0x00,
        Crc16 = 0x01
    }

    /// <summary>
    /// Bytes that open and close a frame.
    /// </summary>
    public enum CommandPsocFrameElem
    {
        FrameStart = 0x01,
        FrameStop = 0x17
    }
}
