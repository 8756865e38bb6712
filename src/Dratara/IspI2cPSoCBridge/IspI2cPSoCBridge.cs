/*
 * Drives a PSoC target through the I2C bridge firmware on an NXP LPC part reached over ISP. Init
 * loads that firmware from an embedded Intel Hex resource, Init17 only checks the connection, and
 * either one sets the flag ExecuteCommand needs. GetCommandsList turns a CYACD file into PSoC
 * bootloader commands, and ExecuteCommand wraps each one in a bridge frame, sends it and checks
 * the PSoC status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LibLpcFlashISP.Properties;
using Dratara.BootCommands;
using Dratara.BootCommandsPSoC;
using Dratara.CyacdFiles;
using Dratara.IspI2cBridge;
using Dratara.IntelHex;
using Dratara.NxpIsp;


namespace Dratara.IspI2cPSoCBridge
{
    /// <summary>
    /// Communication with the LPC13xx I2C-Bridge
    /// </summary>
    public class IspI2cPSoCBridge : IIspI2cBridge
    {

        private NxpISP _nIsp;
        private bool _initialized;
        private FileInfo _psocCodeCyacdFileInfo;

        public IspI2cPSoCBridge()
        {
            _nIsp = null;
            _initialized = false;
            _psocCodeCyacdFileInfo = null;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="nIsp"> NxpISP object</param>
        /// <param name="psocCodeCyacd">FileInfo object with the PSoC CYACD file</param>
        public IspI2cPSoCBridge(NxpISP nIsp, FileInfo psocCodeCyacd) : this()
        {
            _nIsp = nIsp;

            // The .cyacd check ignores case; null or another extension throws, while a missing
            // .cyacd file is accepted and leaves the file unset.
            if (psocCodeCyacd != null && string.Equals(psocCodeCyacd.Extension, ".cyacd", StringComparison.OrdinalIgnoreCase))
            {
                if (psocCodeCyacd.Exists)
                {
                    _psocCodeCyacdFileInfo = psocCodeCyacd;
                }
            }
            else
                throw new IspI2cBridgeException("Wrong file type");
        }

       public List<IBootCommands> GetCommandsList()
        {
            List<IBootCommands> commandlist = null;
            // The CYACD file is opened on each call and disposed after the command list is built;
            // null comes back if it no longer exists.
            if (_psocCodeCyacdFileInfo.Exists)
            {
                using (var cyacdFile = new CyacdFile(_psocCodeCyacdFileInfo))
                {
                    var cmd = new PSoCProgrammingCommands(cyacdFile);
                    commandlist = cmd.GetCommandsList();
                }
            }
            return commandlist;
        }

        /// <summary>
        /// Prepare request to start the I2C-Bridge pingpong sequence with LPC1317
        /// </summary>
        /// <returns>IspAnswer object</returns>
        public IspAnswer Init17()
        {
            // Marks the bridge ready on a live ISP connection alone, without loading firmware.
            var answer = new IspAnswer(IspAnswerType.NOT_CONNECTED, null); 
            if (_nIsp.Connected) // Check LPC connected
            {
                answer.Type = IspAnswerType.CMD_SUCCESS;
                _initialized = true;
            }
            return answer;
        }

        public IspAnswer Init()
        {
            var answer = new IspAnswer(IspAnswerType.NOT_CONNECTED, null); // Init answer prepared for the "not connected" case

            if (_nIsp.Connected) // Check LPC connected
            {
                iHexFile hexFile = new iHexFile(new MemoryStream(Resources.I2C_Bridge_Release));

                var dataLength = hexFile.fileDataSize;
                // Rounds the firmware length up to a multiple of 4, e.g. 1234 bytes become a
                // 1236-byte buffer whose last two bytes stay zero.
                var buff = new byte[dataLength % 4 == 0 ? dataLength : (dataLength / 4 + 1) * 4];
                Array.Copy(hexFile.fileData, 0, buff, 0, dataLength);
                answer = _nIsp.initI2CBridge(buff);
                if (answer.Type == IspAnswerType.CMD_SUCCESS)
                {
                    _initialized = true;
                }
            }
            return answer;
        }

        public IspAnswer Deinit()
        {
            // Unlike the AVR bridge, no frame is sent to the bridge first; only the ISP link is
            // closed.
            return _nIsp.Disconnect();
        }

        public IspAnswer ExecuteCommand(IBootCommands command, sbyte delay = 0)
        {
            var answer = new IspAnswer();
            var buffer = new byte[128];
            // Stays 0xff when the bridge transfer fails, so the status check below runs on that
            // value instead of a PSoC reply.
            int commandAnswer = 0xff;

            try
            {
                // Without Init or Init17 the default answer is returned and nothing is sent.
                if (_initialized)
                {
                    // Default and extra delay are summed and narrowed to sbyte; sums above 127
                    // wrap negative.
                    var i2C = new i2cBootBuff(command, (sbyte)(command.DefaultDelay + delay));

                    answer = _nIsp.ExecuteI2CBridge(i2C.RawData, ref buffer);

                    if (answer.Type == IspAnswerType.CMD_SUCCESS)
                    {
                        commandAnswer = i2C.addAnswer(buffer);
                    }
                    if ((commandAnswer != (int)CommandsPSocNames.SUCCESS))
                    {
                        answer = new IspAnswer(IspAnswerType.BRIDGE_COMMAND_ERROR, string.Format("PSoC Commad Error {0}", (CommandsPSocNames)commandAnswer));
                    }
                    else if ((commandAnswer == command.CommandId))
                    {
                        // Reached only when the status equals SUCCESS, so this flags a command
                        // whose CommandId has the same value as SUCCESS.
                        answer = new IspAnswer(IspAnswerType.BRIDGE_COMMAND_ERROR, string.Format("PSoC Commad Answer Equal To Command {0}", (CommandsPSocNames)commandAnswer));
                    }
                }
            }
            catch (NullReferenceException) { throw; }
            catch { throw; }
            return answer;
        }
    }
}
