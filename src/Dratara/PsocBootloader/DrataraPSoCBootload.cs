/*
 * Drives a PSoC bootloader over a serial port. The constructor opens the port and sets Connected.
 * StartProgrammer stores the file, callback and verify flag in fields, then runs
 * ProgramEncryptedCyacd on a task and waits for it. That method sends each command from the file
 * through ComSendCommandAndGetAnswer, which writes the frame and reads the reply with
 * ComReadCommand, and reports progress and a final Done or Error through the callback. Every read
 * waits at most the one-second port timeout, so retry counts set the waiting time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.IO;
using Dratara.CyacdFiles;
using Dratara.BootCommandsPSoC;
using Dratara.BootCommands;
using Dratara.IspI2cPSoCBridge;

namespace Dratara.PsocBootloader
{
    /// <summary>
    /// None means no reply was read, either because the instance is not connected or because the
    /// command expects none. Ok means some bytes came back, and Timeout means the read produced
    /// nothing.
    /// </summary>
    public enum DrataraPsocBootloadAnswerType
    {
        None,
        Ok,
        Error,
        Timeout
    }

    public class DrataraPsocBootloadAnswer
    {
        public DrataraPsocBootloadAnswerType Type { get; set; }
        public byte[] Data { get; set; }
    }


    public class DrataraPsocBootload : IDisposable
    {
        public bool Connected { get; private set; }

        #region NLog
            private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion NLog

        SerialPort com;
        bool disposed;


        /// <summary>
        /// StartProgrammer sets these before the task starts and ProgramEncryptedCyacd reads them
        /// on the task thread, so another StartProgrammer call on the same instance replaces them.
        /// </summary>
        CyacdFile _encryptedCyacdFile; 
        PSoCProgrammingProgressUpdate _progressUpdate;
        private bool _verifyType = true;


        /// <summary>
        /// Returns true whenever connected, even when the write throws, because the exception is
        /// only logged. It returns false only when not connected.
        /// </summary>
        bool ComWriteCommand(byte[] command)
        {
            if (Connected)
            {
                try
                {
                    com.Write(command, 0, command.Length);
                    Logger.Trace("UART Tx command {0}", BitConverter.ToString(command));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "UART Tx command Error");

                }
                return true;
            }
            return false;
        }

        bool ComWriteByte(int txByte)
        {
            if (Connected)
            { 
                com.Write(new byte[] { (byte)txByte }, 0, 1);
            }
            return true;
        }

        /// <summary>
        /// Turns the one-second read timeout set in the constructor into -1, so callers can loop
        /// until the line goes silent. Other exceptions propagate.
        /// </summary>
        int ComReadByte()
        {
            try
            {
                return com.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        /// <summary>
        /// Bytes before FrameStart are dropped, then each byte is counted from FrameStart on. The
        /// frame ends when FrameStop arrives exactly at the expected length, or when a read times
        /// out. Only the first maxLen counted bytes are kept, and past that point only a timeout
        /// ends the loop. Returns null only when a non-timeout exception is caught; a timeout
        /// returns whatever was collected, possibly empty.
        /// </summary>
        byte[] ComReadCommand(int maxLen)
        {
            List<byte> bytesList = new List<byte>();
            int State = -1;
            int recByte;
            // Cerca Inizio Pacchetto
            byte[] command = null;
            // The expected length is 7 framing bytes plus the little-endian data length in the
            // third and fourth stored bytes. For example, 0x03, 0x00 give 10, so a FrameStop as
            // the tenth byte ends the frame, while an earlier one is kept as data.
            ushort packetLen = 7;
            try
            {

                while ((recByte = ComReadByte()) != -1)
                {
                    if (State == -1)
                    {
                        if (recByte == (int)CommandPsocFrameElem.FrameStart)
                        {
                            State = 0;
                        };
                    }
                    if (State >= 0)
                    {
                        State++;
                        if (State <= maxLen)
                        {
                            bytesList.Add((byte)recByte);
                            if (State == 4)
                            {
                                packetLen += (ushort)(bytesList[2] + (bytesList[3] << 8));
                            }
                            if ((recByte == (int)CommandPsocFrameElem.FrameStop) && (packetLen == State))
                            {
                                break;
                            }
                        }
                    }
                };
                if (recByte == -1)
                {
                    State = 0;
                }

                command = bytesList.ToArray();
                Logger.Trace("UART Rx command {0}", BitConverter.ToString(command));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "UART Rx command Error");
            }

            return command;
        }

        /// <summary>
        /// A disconnected instance writes nothing and returns Type None (the enum default) with
        /// null Data.
        /// </summary>
        public DrataraPsocBootloadAnswer ComSendCommandAndGetAnswer(BootCommandsPSoc command)
        {
            DrataraPsocBootloadAnswer answer = new DrataraPsocBootloadAnswer();

            if (Connected == false)
            {
                return answer;
            }

            // A partial reply still counts as Ok; only an empty or failed read counts as Timeout.
            ComWriteCommand(command.GetTxRawBuff());

            // A negative RxDataSize marks a command without a reply, so nothing is read. Otherwise
            // RxSize bounds the read, and a non-empty reply is handed to the command through
            // AddAnswer.
            if (command.RxDataSize >= 0)
            {
                answer.Data = ComReadCommand(command.RxSize);
                if ((answer.Data == null) || (answer.Data.Length == 0))
                {
                    answer.Type = DrataraPsocBootloadAnswerType.Timeout;
                }
                else
                {
                    command.AddAnswer(answer.Data);
                    answer.Type = DrataraPsocBootloadAnswerType.Ok;
                }
             } else
            {
                answer.Type = DrataraPsocBootloadAnswerType.None;
            }

            return answer;
        }

        public DrataraPsocBootload()
        {
            Connected = false;
        }

        /// <summary>
        /// Port or permission errors while opening are logged and leave Connected false, so every
        /// later send does nothing. Any other exception is logged and rethrown.
        /// </summary>
        public DrataraPsocBootload(string comPort, int baudRate = 9600) : this()
        {
            try
            {

                com = new SerialPort(comPort);
                com.NewLine = "\r";
                com.BaudRate = baudRate;
                com.ReadTimeout = 1000;
                com.DiscardNull = false;
                com.Open();

                Logger.Debug("DrataraPsocBootload created");
                Connected = true;
            } 
            catch (IOException ex)
            {
                Logger.Error("DrataraPsocBootload creation Error - {0}", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error("DrataraPsocBootload creation Error - {0}", ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "DrataraPsocBootload creation Error");
                throw;
            }
        }

        ~DrataraPsocBootload()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only Dispose() closes the port. The finalizer path just marks the instance disposed, and
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Connected = false;
                    if (com != null && com.IsOpen)
                    {
                        com.Close();
                    }
                    com = null;
                }

                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }


        /// <summary>
        /// Errors from the board are reported through the progress callback. -1 is returned only
        /// when an exception is caught, and StartProgrammer reports it as an error.
        /// </summary>
        private int ProgramEncryptedCyacd()
        {
            int Ret = 0;
            // Building the command list happens outside the try. An exception here therefore
            // faults the task and reaches StartProgrammer as an AggregateException instead of
            // returning -1.
            PSoCProgrammingCommands programmer = new PSoCProgrammingCommands(_encryptedCyacdFile);
            List<IBootCommands> commandsList = programmer.GetEncryptedCommandsList();

            try
            {
                int actPackagePos = 0;
                bool errorDetected = false;

                //clear RX buffer
                while (ComReadByte() >= 0)
                {
                }

                // Pending input is drained first, until one read times out, so stale bytes are not
                // taken as a reply. After an error, each command except the last in the list is
                // skipped, so that final command is still sent.
                foreach (BootCommandsPSoc packet in commandsList)
                {
                    if ((errorDetected == false) || (packet == commandsList.Last()))
                    {
                        int retry = 3;

                        // Prima comunicazione attendo countatore con timeout a 3 s.
                        if (actPackagePos == 0)
                        {
                            // With the one-second read timeout, 30 tries give the first command up
                            // to about 30 seconds to get a reply, against about 3 for the others.
                            retry = 30;
                        }

                        do
                        {
                            DrataraPsocBootloadAnswer Ris = ComSendCommandAndGetAnswer(packet);
                            Logger.Debug("Command sent {0}", packet.ToString());
                            // The loop stops on an Ok reply, on a first command that gets no
                            // reply, or on the exit command whatever its reply. After the last
                            // failed try it simply moves on without setting the error flag itself.
                            if ((Ris.Type == DrataraPsocBootloadAnswerType.Ok) || ((actPackagePos == 0) && (Ris.Type == DrataraPsocBootloadAnswerType.None)) || (packet.CommandId == (int)CommandsPSocNames.CmdExitBootloader)/*skip for missing answer Set Arg Command*/)
                            {
                                break;
                            }
                            retry--;
                            Logger.Debug("Command retry {0}", retry);
                        } while (retry > 0);

                        //Verify App compatibility
                        if ((packet.CommandId == (int)CommandsPSocNames.CmdDrataraGetSignature) && (_verifyType))
                        {
                            Logger.Debug("Signature verification");

                            // The signature command must be this subtype. The file header's type
                            // must begin with the board's reported type followed by "_v";
                            // otherwise the error flag is set and later commands are skipped.
                            BootCommandsPSocCmdDrataraGetSignature cmdGetSignature = packet as BootCommandsPSocCmdDrataraGetSignature;
                            string rcyacdFirmwareType = _encryptedCyacdFile.Header.Type;
                            if (cmdGetSignature.Signature.CheckTypeCompatibility(rcyacdFirmwareType) == false)
                            {
                                Logger.Error("ProgramEncryptedCyacd Error incompatible firmware");
                                Logger.Debug("rcyacdFirmwareType = {0}", rcyacdFirmwareType);
                                Logger.Debug("firmwareType = {0}", cmdGetSignature.Signature.ToString());
                                errorDetected = true;
                            } else
                            {
                                Logger.Debug("Compatible firmware");
                                Logger.Debug("firmwareType = {0}", cmdGetSignature.Signature.ToString());
                            }
                        }

                        // A result other than SUCCESS on any command except GetMetadata and
                        // ExitBootloader marks the run as failed.
                        if ((packet.CommandResultId != (int)CommandsPSocNames.SUCCESS) && (packet.CommandId != (int)CommandsPSocNames.CmdGetMetadata) && (packet.CommandId != (int)CommandsPSocNames.CmdExitBootloader))
                        {
                            Logger.Debug("Command result Error {0}", packet.CommandResultId.ToString());
                            errorDetected = true;
                        }

                        actPackagePos++;
                        // Integer percentage of commands handled; for example, 3 of 8 gives 37.
                        // Skipped commands are not counted, so after an error the value stays
                        // below 100 before Error is reported.
                        uint percentage = (uint)(100 * actPackagePos / commandsList.Count);
                        _progressUpdate(percentage, PSoCUpdateState.Programming);
                    }

                };

                if (errorDetected == false)
                {
                    _progressUpdate(100, PSoCUpdateState.Done);
                } 
                else
                {
                    _progressUpdate(0, PSoCUpdateState.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ProgramEncryptedCyacd Error");
                Ret = -1;
            }

            return Ret;
        }



        /// <summary>
        /// Blocks until programming ends; the progress callback runs on a pool thread, except the
        /// error for a task that failed, which comes from here. A null file throws before the task
        /// starts.
        /// </summary>
        public void StartProgrammer(CyacdFile encryptedCyacdFile, PSoCProgrammingProgressUpdate progressUpdate, bool verifyType = true)
        {
            _encryptedCyacdFile = encryptedCyacdFile;
            _progressUpdate = progressUpdate;
            _verifyType = verifyType;

            // The task is created without starting and runs only after the null check.
            Task<int> programmingTask = new Task<int>(
                ProgramEncryptedCyacd
            );

            Logger.Debug("Programmer Task Start");
            try
            {
                if (encryptedCyacdFile != null)
                {
                    programmingTask.Start();
                    programmingTask.Wait();
                    // An exception inside programming ends it with -1, which is an error too.
                    if (programmingTask.Result != 0)
                    {
                        _progressUpdate(0, PSoCUpdateState.Error);
                    }
                }
                else
                {
                    throw new Exception("Input File Error!");
                }
            }
            catch (AggregateException ex)
            {
                // throw; rethrows the caught AggregateException itself, not the inner exception,
                // on the first pass of the loop.
                foreach (Exception Ex in ex.InnerExceptions)
                {
                    throw;
                }
            }
        }





    }
}
