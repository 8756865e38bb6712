/*
 * Turns a parsed CYACD file into ordered PSoC bootloader command lists: enter bootloader, then for
 * each row its data split into send-data chunks followed by a program command holding the rest,
 * then exit bootloader. The encrypted variant also asks for a signature after entering, uses
 * smaller chunks and ends each row with a decrypt-and-program command.
 */
using System.Collections.Generic;
using Dratara.BootCommands;
using Dratara.CyacdFiles;
using Dratara.BootCommandsPSoC;

namespace Dratara.IspI2cPSoCBridge
{
    public class PSoCProgrammingCommands
    {
        CyacdFile _cyacdFile;

        public PSoCProgrammingCommands()
        {
        }
        public PSoCProgrammingCommands(CyacdFile cyacdFile)
        {
            _cyacdFile = cyacdFile;
        }
        public List<IBootCommands> GetCommandsList()
        {
            var cmdlist = new List<IBootCommands>();

            var cmdEnterBoot = new BootCommandsPSocCmdEnterBootloader();
            cmdlist.Add(cmdEnterBoot);

            foreach (var record in _cyacdFile.CyacdRecordList)
            {
                var segmentSize = 50;
                var part=0;
                var segment=new byte[segmentSize];
                // A chunk is sent only while data remains after it, so the program-row command
                // always keeps the tail: a 128-byte row sends bytes 0-49 and 50-99 and programs
                // the last 28, while a 100-byte row sends one chunk and programs 50.
                for (int temp = 0; temp < record.size; temp += segmentSize)
                {
                    if (part + segmentSize < record.size)
                    {
                        System.Array.Copy(record.data, part, segment, 0, segmentSize);
                        var cmdSendata = new BootCommandsPSocCmdSendData(segment);
                        cmdlist.Add(cmdSendata);
                        part += segmentSize;
                    }
                }
                segment = new byte[record.size - part];
                System.Array.Copy(record.data, part, segment, 0, segment.Length);
                var cmdProgramRow = new BootCommandsPSocCmdProgramRow(record.arrayID, record.rowNumber, segment);
                cmdlist.Add(cmdProgramRow);
            }

            var cmdExitBoot = new BootCommandsPSocCmdExitBootloader();
            cmdlist.Add(cmdExitBoot);

            return cmdlist;
        }

        public List<IBootCommands> GetEncryptedCommandsList()
        {
            var cmdlist = new List<IBootCommands>();

            var cmdEnterBoot = new BootCommandsPSocCmdEnterBootloader();
            cmdlist.Add(cmdEnterBoot);

            // Requested right after entering the bootloader, before any row data is sent.
            var cmdDrataraGetSignature = new BootCommandsPSocCmdDrataraGetSignature();
            cmdlist.Add(cmdDrataraGetSignature);

            foreach (var record in _cyacdFile.CyacdRecordList)
            {
                // With 32-byte chunks a 128-byte row sends three chunks and the
                // decrypt-and-program command carries the final 32 bytes.
                var segmentSize = 32;
                var part = 0;
                var segment = new byte[segmentSize];
                for (int temp = 0; temp < record.size; temp += segmentSize)
                {
                    if (part + segmentSize < record.size)
                    {
                        System.Array.Copy(record.data, part, segment, 0, segmentSize);
                        var cmdSendata = new BootCommandsPSocCmdSendData(segment);
                        cmdlist.Add(cmdSendata);
                        part += segmentSize;
                    }
                }
                segment =new byte[record.size-part] ;
                System.Array.Copy(record.data,part, segment, 0, segment.Length);
                var cmdProgramRow = new BootCommandsPSocCmdDrataraDecryptAndProgram(record.arrayID, record.rowNumber, segment);
                cmdlist.Add(cmdProgramRow);
            }

            var cmdExitBoot = new BootCommandsPSocCmdExitBootloader();
            cmdlist.Add(cmdExitBoot);

            return cmdlist;
        }
    }
}
