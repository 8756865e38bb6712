/*
 * Drives an AVR target through I2C bridge firmware running on an NXP LPC part reached over ISP.
 * Init loads that firmware from an embedded Intel Hex resource into the LPC, while Init17 only
 * checks the connection; either one sets the flag that ExecuteCommand needs before it sends
 * anything. GetCommandsList parses the AVR hex file into boot commands, which ExecuteCommand can
 * then send one at a time, and Deinit ends the session.
 */
using System;
using System.Collections.Generic;
using LibLpcFlashISP.Properties;
using Dratara.BootCommands;
using Dratara.BootCommandsAVR;
using Dratara.IspI2cBridge;
using Dratara.IntelHex;
using System.IO;
using Dratara.NxpIsp;
using NLog;

namespace Dratara.IspI2cAvrBridge
{
    /// <summary>
    /// Communication with the LPC13xx I2C-Bridge
    /// </summary>
    public class IspI2cAvrBridge : IIspI2cBridge
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private NxpISP _nIsp;
        private bool _initialized;
        private FileInfo _avrHexFileInfo;

        public IspI2cAvrBridge()
        {
            _nIsp = null;
            _initialized = false;
            _avrHexFileInfo = null;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="nIsp"> NxpISP object</param>
        /// <param name="avrHex">FileInfo object with the AVR hex</param>
        public IspI2cAvrBridge(NxpISP nIsp, FileInfo avrHex) : this()
        {
            _nIsp = nIsp;

            // The extension test ignores case, so .HEX passes; a null file or any other extension
            // throws, while a .hex path that does not exist is accepted and leaves the file unset.
            if (avrHex != null && string.Equals(avrHex.Extension, ".hex", StringComparison.OrdinalIgnoreCase))
            {
                if (avrHex.Exists)
                {
                    _avrHexFileInfo = avrHex;
                }
            }
            else
                throw new IspI2cBridgeException("Wrong file type");
        }

        public List<IBootCommands> GetCommandsList()
        {
            List<IBootCommands> commandlist = null;
            // The file is parsed again on each call and disposed once the commands are built; if
            // it has vanished, null is returned.
            if (_avrHexFileInfo.Exists)
            {
                using (var hexFile = new iHexFile(_avrHexFileInfo))
                {
                    var cmd = new AvrProgrammingCommands(hexFile);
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
            // Only the ISP connection is checked here; no bridge firmware is loaded, yet the
            // bridge is marked ready.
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
                // The buffer is rounded up to a whole number of 4-byte words, e.g. 1234 data bytes
                // give 1236, and the extra bytes stay zero.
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
        public IspAnswer Deinit(){

            // The same array serves as request and reply buffer; the bridge reply is ignored and
            // the result is that of Disconnect.
            var i2cBridgeDeinitFrame = new byte[]{0x55, 0x00, 0x00, 0x00};
            _nIsp.ExecuteI2CBridge(i2cBridgeDeinitFrame, ref i2cBridgeDeinitFrame);
            return _nIsp.Disconnect();
        }

        /// <summary>
        /// Execute command over I2C-Bridge
        /// </summary>
        /// <param name="command">IBootCommands object with the command to execute</param>
        /// <param name="delay">delay in ms after the command is sent.</param>
        /// <returns>IspAnswer Object</returns>
        public IspAnswer ExecuteCommand(IBootCommands command, sbyte delay = 0)
        {
            var answer = new IspAnswer();
            var buffer = new byte[128];
            // Starts at 0xff because a failed bridge transfer never calls addAnswer, so the result
            // check below then runs on this value.
            var cmdAnswer = 0xff;

            try
            {
                // Before Init or Init17 succeeds, the default-constructed answer is returned and
                // nothing is sent.
                if (_initialized) // Check boot sequence initialized 
                {
                    // The command's default delay and the extra delay are added and narrowed to
                    // sbyte, so a sum above 127 wraps to a negative value.
                    var i2C = new i2cBootBuff(command, (sbyte)(command.DefaultDelay+delay)); // Create I2C buffer - Adds PC delay
                    answer = _nIsp.ExecuteI2CBridge(i2C.RawData, ref buffer); // Execute command
                    if (answer.Type == IspAnswerType.CMD_SUCCESS) // ISP  command success
                    {
                        cmdAnswer = i2C.addAnswer(buffer);
                    }
                    // Any command result other than ResSuccess replaces the ISP answer with a
                    // bridge command error carrying the result as a command name.
                    if (cmdAnswer != (int)CommandsAvrNames.ResSuccess)
                    {
                        answer = new IspAnswer(IspAnswerType.BRIDGE_COMMAND_ERROR, string.Format("AVR Boot Commad Error {0}", (CommandsAvrNames)cmdAnswer));

                    }
                    Logger.Trace(string.Format("Bridge ExecuteCommand  {0} = {1}\r\n",command.ToString(), answer.Data));
                }
            }
            catch (NullReferenceException) { 
                Logger.Trace("ExecuteCommand NullReferenceException");
                    throw; }
            catch
            {
                throw;
            }
            return answer;
        }
    }
}
