/*
 * Turns a parsed Intel Hex image into an ordered AVR boot command list: a version read, one flash
 * write per 128-byte slice of the image, then a reset, with write addresses taken from the image's
 * lowest data address.
 */
using System.Collections.Generic;
using Dratara.BootCommands;
using Dratara.IntelHex;
using Dratara.BootCommandsAVR;

namespace Dratara.IspI2cAvrBridge
{
    public class AvrProgrammingCommands
    {
        iHexFile _hexFile;

        public AvrProgrammingCommands()
        {
        }
        public AvrProgrammingCommands(iHexFile hexFile)
        {
            _hexFile = hexFile;
        }
        public List<IBootCommands> GetCommandsList()
        {
            var cmdlist = new List<IBootCommands>();

            var cmdReadVersion = new BootCmdReadVersion();
            cmdlist.Add(cmdReadVersion);

            var flashStartAddress = _hexFile.fileDataStart;
            var flashSize = _hexFile.fileDataSize;
            var buff = _hexFile.fileData;
            // Slices start at the image's lowest address; a 300-byte image gives writes at start,
            // start+128 and start+256, the last copying 44 bytes and leaving 84 zero bytes in its
            // 128-byte segment.
            for (int progAddress = 0; progAddress < flashSize; progAddress += 128)
            {
                var length = 128;
                var segment = new byte[length];
                if (flashSize - progAddress < length)
                {
                    length = (int)(flashSize - progAddress);
                }
                System.Array.Copy(buff, progAddress, segment, 0, length);
                var cmdWriteFlash = new BootCmdWriteFlash((uint)(flashStartAddress + progAddress), segment);
                cmdlist.Add(cmdWriteFlash);
            }

            var cmdReset = new BootCmdReset();
            cmdlist.Add(cmdReset);

            return cmdlist;
        }
    }
}
