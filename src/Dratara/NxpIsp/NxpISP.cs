using NLog;
using Dratara.LPCMem;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using UUCodec;
using System.Threading;
using System.Linq;
using System.IO;

namespace Dratara.NxpIsp
{
    /// <summary>
    /// Provide ISP functionality
    /// </summary>
    public class NxpISP : IDisposable
    {
        #region Fields

        private const bool DebugTransmission = false;

        /// <summary>
        /// NLog
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Largest chunk that writeData encodes and checksums at a time. A 2000-byte buffer goes
        /// out as chunks of 900, 900 and 200 bytes.
        /// </summary>
        private const int MAX_UU_BLOCK_SIZE = 900;

        /// <summary>
        /// SerialPort instance that is the communication interface.
        /// </summary>
        private SerialPort com;

        /// <summary>
        /// Flag for dispose pattern
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// True  - isp mode active and serial port ready for commands was established
        /// False - other cases
        /// Get Only
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// device on which new data should be uploaded
        /// </summary>
        public LpcDevice Device { get; private set; }

        /// <summary>
        /// device that is connected (readed from the serial port)
        /// </summary>
        public LpcDevice ConnectedDevice { get; private set; }

        #endregion

        /// <summary>
        /// Functions send string + CR to the isp port.
        /// </summary>
        /// <param name="command">Command string</param>
        /// <returns>success</returns>
        private bool ispWriteLine(string command)
        {
            // Writes only while Connected. That is why the handshakes in Connect and Connect17
            // write to com directly before the flag is set. The result is true either way.
            if (Connected)
            {
                com.WriteLine(command);
            }
            return true;
        }

        /// <summary> 
        /// Read one byte from the COM port. 
        /// </summary>
        /// <returns>read byte</returns> 
        private int ispReadByte()
        {
            // A read timeout is folded into -1, so callers treat a silent line the same as an end
            // of data. The constructor sets the timeout to 1000 ms per byte.
            int readChar = -1;
            try
            {

                readChar = com.ReadByte();
                
            }
            catch (TimeoutException)
            {
                readChar = -1;
            }
            return readChar;
        }

        /// <summary>
        /// Write single character to the serial port.
        /// </summary>
        /// <param name="txByte">character to send</param>
        /// <returns>success</returns>
        private bool ispWriteByte(int txByte)
        {
            if (Connected)
            {
                var buffer = new byte[1] { (byte)txByte };
                com.Write(buffer, 0, 1);
            }
            return true;
        }

        /// <summary>
        /// Read string terminated by CR or ENTER from the isp port.
        /// </summary>
        /// <returns>string readed from the ISP port</returns>
        private string ispReadLine()
        {
            //Wait for comeplete message
            StringBuilder str = new StringBuilder();
            int read;
            while ((read = ispReadByte()) != -1)
            {
                // CR and LF seen before any text are skipped. A leftover LF from a previous CR LF,
                // or a blank line, therefore never produces an empty result.
                if (read == '\r' || read == '\n')
                {
                    if (str.Length != 0)
                        break;
                }
                else
                {
                    str.Append((char)read);
                }
            }
            // On timeout any partial text is dropped and the literal "TIMEOUT" is returned.
            // Callers compare against that exact string.
            if (read == -1)
            {
                str.Clear();
                str.Append("TIMEOUT");
            }
            return str.ToString();
        }

        /// <summary>
        /// Send the command to the isp port and read the return code.
        /// </summary>
        /// <param name="command">command</param>
        /// <returns>return code</returns>
        private IspAnswer ispSendCommand(string command)
        {
            IspAnswer ans = new IspAnswer();

            // When not connected, nothing is sent and the default IspAnswer comes back.
            if (Connected)
            {
                com.WriteLine(command);
                string readString = ispReadLine();
                // The first reply line is the numeric return code and is cast straight to
                // IspAnswerType. A non-numeric line makes int.Parse throw FormatException. A
                // timeout is reported as INVALID_COMMAND.
                if (readString != "" && readString != "TIMEOUT")
                {
                    int ret_code = int.Parse(readString);
                    ans.Type = (IspAnswerType)ret_code;
                    // Data keeps the raw code text, but most wrappers below overwrite it with
                    // their own result.
                    ans.Data = readString;
                }
                else
                {
                    ans.Type = IspAnswerType.INVALID_COMMAND;
                    ans.Data = "";
                }
            }

            return ans;
        }

        /// <summary>
        /// Send binary data using uuencode.
        /// </summary>
        /// <param name="data">data bytes to send</param>
        /// <returns>success</returns>
        private bool writeData(byte[] data)
        {
            bool success = false;

            int dataLen = data.Length;
            int unit;
            uint blockSum = 0;
            // Each chunk is sent as uuencoded lines, then its byte sum as a decimal line, and then
            // one reply line is read.
            for (int i = 0; i < dataLen; i += MAX_UU_BLOCK_SIZE)
            {
                if (i + MAX_UU_BLOCK_SIZE < dataLen)
                    unit = MAX_UU_BLOCK_SIZE;
                else
                    unit = dataLen - i;

                // get chunks
                byte[] chunk = new byte[unit];
                Array.Copy(data, i, chunk, 0, unit);

                string readMsg;
                // A "RESEND" reply sends the same chunk again, with no limit on retries. "OK" moves
                // on to the next chunk, and any other reply, including "TIMEOUT", fails the write.
                do
                {
                    // The sum is a plain unsigned sum of the chunk's bytes. For example, bytes
                    // 0x10 and 0x20 give the line "48".
                    blockSum = 0;
                    foreach (var b in chunk)
                    {
                        blockSum += b;
                    }

                    // send data
                    string buff = CSUUCodec.uuEncodeBlock(chunk);
                    {
                        StringReader sr = new StringReader(buff);
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            ispWriteLine(line);
                        }
                        ispWriteLine(blockSum.ToString());
                        readMsg = ispReadLine();
                    }
                } while (readMsg == "RESEND");

                success = (readMsg == "OK");
                if (!success)
                {
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Read uuencoded data from the isp port.
        /// </summary>
        /// <param name="size">bytes to read</param>
        /// <returns>read data</returns>
        private byte[] readData(uint size)
        {
            List<byte> collectedBytes = new List<byte>();
            List<byte> line_bytes = new List<byte>();
            string readString;
            uint block_sum = 0;
            // Reading stops on the first timeout or once the accepted bytes reach exactly size. A
            // shorter result is returned as it is.
            while ((readString = ispReadLine()) != "TIMEOUT")
            {
                Byte[] decodedBytes = CSUUCodec.uuDecodeLine(readString);
                // Lines the codec decodes are data. A line it rejects (null) is taken as the
                // checksum that closes the current block.
                if (decodedBytes != null)
                {
                    for (int i = 0; i < decodedBytes.Length; i++)
                    {
                        block_sum += decodedBytes[i];
                    }

                    line_bytes.AddRange(decodedBytes);
                }
                else
                {
                    uint readSum = 0;
                    // A line that is neither data nor a number is ignored and leaves the pending
                    // block untouched.
                    if (uint.TryParse(readString, out readSum))
                    {
                        // A matching sum is acknowledged with "OK" and the block is kept. A
                        // mismatch answers "RESEND" and drops the block, so the device sends it
                        // again. Either way the next block starts with an empty buffer and a zero
                        // sum.
                        if (readSum == block_sum)
                        {
                            ispWriteLine("OK");
                            collectedBytes.AddRange(line_bytes);
                            if (collectedBytes.Count == size)
                                break;
                        }
                        else
                        {
                            ispWriteLine("RESEND");
                        }
                        line_bytes = new List<byte>();
                        block_sum = 0;
                    }
                }
            }

            return collectedBytes.ToArray();
        }

        /// <summary>
        /// Unlock the chip to prepare it for program execution and erasing operations.
        /// </summary>
        /// <returns>return code</returns>
        private IspAnswer ispUnlock()
        {
            // Callers send this right before the Go, Copy and Erase commands.
            return ispSendCommand("U 23130");
        }

        /// <summary>
        /// Change the baud rate used for communications.
        /// – must be used with auto-baud enabled
        /// – valid baud rates are shown in Table 147 “ISP – binary serial communication”
        /// </summary>
        /// <param name="Baud">baud</param>
        /// <param name="stop">stop</param>
        /// <returns>return code</returns>
        private IspAnswer ispSetBaudRate(int Baud, int stop)
        {
            var ans = ispSendCommand("B " + Baud.ToString() + " " + stop.ToString());
            ans.Data = "";
            return ans;
        }

        /// <summary>
        /// Enable or disable ISP echo
        /// </summary>
        /// <param name="EchoOn">true - echo on, false - echo off</param>
        /// <returns>CMD_SUCCESS</returns>
        private IspAnswer ispEcho(bool EchoOn)
        {
            var ans = ispSendCommand("A " + ((EchoOn) ? ("1") : ("0")));
            ans.Data = "";
            return ans;
        }

        //This command is disable if code read protection is enabled.
        /// <summary>
        ///Write data to RAM
        /// • startAddress – must be a multiple of 4 (word boundary)
        /// • numBytes – must be a multiple of 4
        /// </summary>
        /// <param name="startAddress">start flash address (multiple of 4)</param>
        /// <param name="data">data array to write (length multiple of 4)</param>
        /// <returns>return code</returns>
        private IspAnswer ispWriteToRAM(uint startAddress, byte[] data)
        {
            IspAnswer ans = new IspAnswer();
            int numBytes = data.Length; // must b a multiple of 4

            // A misaligned address, or a length that is not a multiple of 4, sends nothing and
            // returns the default IspAnswer. loadDataToRam pads its data to meet this rule.
            if ((startAddress % 4) == 0 &&
                (numBytes % 4) == 0)
            {
                ans = ispSendCommand("W " + startAddress.ToString() + " " + numBytes.ToString());
                if (ans.Type == IspAnswerType.CMD_SUCCESS)
                {
                    // The uuencoded payload follows only when the device has accepted the W
                    // command; a block the device does not take fails the write.
                    if (!this.writeData(data))
                    {
                        ans = new IspAnswer();
                    }
                }
                ans.Data = "";
            }
            return ans;
        }

        /// <summary>
        /// Read data from memory
        /// </summary>
        /// <param name="startAddress">start flash address (multiple of 4)</param>
        /// <param name="size">bytes to read</param>
        /// <param name="data">readed byte</param>
        /// <returns>return code</returns>
        private IspAnswer ispReadMemory(uint startAddress, uint size, ref byte[] data)
        {
            IspAnswer ans = new IspAnswer();
            // The same alignment rule applies as for RAM writes. data is left unchanged when the
            // request is rejected or not sent.
            if ((startAddress % 4) == 0 &&
                (size % 4) == 0)
            {
                ans = ispSendCommand("R " + startAddress.ToString() + " " + size.ToString());
                if (ans.Type == IspAnswerType.CMD_SUCCESS)
                {
                    data = readData(size);
                }
                ans.Data = "";
            }
            return ans;
        }

        /// <summary>
        /// Prepare flash sectors for erase/writes operations.
        /// </summary>
        /// <param name="startS">start flash sector</param>
        /// <param name="endS">end flash sector</param>
        /// <returns>return code</returns>
        private IspAnswer ispPrepareS(uint startS, uint endS)
        {
            IspAnswer ans = ispSendCommand("P " + startS.ToString() + " " + endS.ToString());
            ans.Data = "";
            return ans;
        }

        /// <summary>
        /// Copy data fo flash from ram
        /// </summary>
        /// <param name="flashAddress">start flash address (multiple of 256)</param>
        /// <param name="ramAddress">ram address</param>
        /// <param name="size">number of bytes (256, 512, 1024 or 4096)</param>
        /// <returns>return code</returns>
        private IspAnswer ispCopyRAMToFlash(uint flashAddress, uint ramAddress, uint size)
        {
            var ans = new IspAnswer();
            // Only these four sizes are sent, and only with a word-aligned RAM address and a
            // 256-aligned flash address. Anything else returns the default IspAnswer without
            // talking to the device.
            switch (size)
            {
                case 256:
                case 512:
                case 1024:
                case 4096:
                    if ((ramAddress % 4) == 0 &&
                    (flashAddress % 256) == 0)
                    {
                        ans = ispSendCommand("C " + flashAddress.ToString() +
                                                    " " + ramAddress.ToString() +
                                                    " " + size.ToString());
                        ans.Data = "";
                        return ans;
                    }
                    break;
            }
            return ans;
        }

        /// <summary>
        /// Execute program on the device.
        /// </summary>
        /// <param name="address">destination address</param>
        /// <returns>return code</returns>
        private IspAnswer ispGo(uint address)
        {
            var ans = ispSendCommand("G " + address.ToString() + " T");
            ans.Data = "";
            return ans;
        }

        /// <summary>
        /// Erase flash sectors.
        /// </summary>
        /// <param name="startS">start flash sector</param>
        /// <param name="endS">end flash sector</param>
        /// <returns>return code</returns>
        private IspAnswer ispEraseS(uint startS, uint endS)
        {
            var ans = ispSendCommand("E " + startS.ToString() + " " + endS.ToString());
            ans.Data = "";
            return ans;
        }

        /// <summary>
        /// BlankCheckSector - Blank check sector or part an entire chip.
        /// Check a set of flash sectors or the entire chip to see if it is blank (erased).
        /// </summary>
        /// <param name="startS">start flash sector</param>
        /// <param name="endS">end flash sector</param>
        /// <returns>return code</returns>
        private IspAnswer ispBlankCheckS(uint startS, uint endS)
        {
            var ans = ispSendCommand("I " + startS.ToString() + " " + endS.ToString());
            var readString = "";
            // On SECTOR_NOT_BLANK the device sends two more lines, which are joined here as
            // "first_second" in Data.
            if (ans.Type == IspAnswerType.SECTOR_NOT_BLANK)
            {
                readString += ispReadLine() + "_";
                readString += ispReadLine();
            }
            ans.Data = readString;
            return ans;
        }

        /// <summary>
        /// Read part ID
        /// </summary>
        /// <returns>return code, and part ID</returns>
        private IspAnswer ispReadPartID()
        {
            var ans = ispSendCommand("J");
            var readString = "";
            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                readString += "0x";
                // The ID line is decimal and is turned into hex text, so 1234 becomes "0x4D2".
                // Connect strips the "0x" and parses it back as hex.
                readString += uint.Parse(ispReadLine()).ToString("X");
            }
            ans.Data = readString;
            return ans;
        }

        /// <summary>
        /// Read Boot_Code Version Number
        /// </summary>
        /// <returns>return code, and boot code version number</returns>
        private IspAnswer ispReadBootCodeV()
        {
            var ans = ispSendCommand("K");
            var readString = "";
            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                // Minor comes first on the wire, so the lines "7" then "1" give "1.7".
                readString += ispReadLine(); //<minor>
                readString = ispReadLine() + "." + readString;  //<major next>
            }
            ans.Data = readString;
            return ans;
        }

        /// <summary>
        /// Read UID (unique ID)
        /// </summary>
        /// <returns>return code, and UID - 32bit words</returns>
        private IspAnswer ispReadSerialNumber()
        {
            var ans = ispSendCommand("N");
            var readString = "";
            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                // Four decimal words are rejoined with single spaces. A non-numeric line throws
                // from uint.Parse.
                readString += uint.Parse(ispReadLine());
                readString += " ";
                readString += uint.Parse(ispReadLine());
                readString += " ";
                readString += uint.Parse(ispReadLine());
                readString += " ";
                readString += uint.Parse(ispReadLine());
            }
            ans.Data = readString;
            return ans;
        }

        /// <summary>
        /// Compare-Compare two RAM or flash locations.
        /// </summary>
        /// <param name="address1">Flash/RAM address start of buffer for compare operation (word boundary)</param>
        /// <param name="address2">Flash/RAM address start of buffer for compare operation (word boundary)</param>
        /// <param name="size">Number of bytes (4 byte multiple)</param>
        /// <returns>return code</returns>
        private IspAnswer ispCompare(uint address1, uint address2, uint size) // AKA Verify data
        {
            var ans = new IspAnswer();
            if ((address1 % 4) == 0 &&
                (address2 % 4) == 0 &&
                (size % 4) == 0)
            {
                ans = ispSendCommand("M " + address1.ToString() + " " + address2.ToString() + " " + size.ToString());
                var readString = "";
                // On COMPARE_ERROR one more line follows and is kept as Data. VerifyData appends
                // it to its message.
                if (ans.Type == IspAnswerType.COMPARE_ERROR)
                {
                    readString += ispReadLine(); //<offset>
                }
                ans.Data = readString;
            }
            return ans;
        }

        /// <summary>
        /// Defaults to true, so ExecuteI2CBridge unlocks before each run unless Connect17 has
        /// cleared this.
        /// </summary>
        private bool unlock_execute = true;
        #region Extended features Range 11XX (13XX,15XX,17XX) and 8xx
        /// <summary>
        /// This method sets a Byte in the Ram memory to a defined value.
        /// </summary>
        /// <param name="address">address of the byte to set</param>
        /// <param name="value">the vaule to set the byte to</param>
        /// <returns>Return code</returns>
        private IspAnswer setRegisterByte(uint address, byte value)
        {
            IspAnswer ans = new IspAnswer();

            // The routine and its trailing address make 12 bytes, a multiple of 4 as ispWriteToRAM
            // requires. The target address is appended lowest byte first.
            var data = new byte[]{
            //LDR R1, [PC, #4]
            0x01, 
            0x49, 
            //MOVS R0, #(Value)
            value,
            0x20, 
            //STR R0, [R1, #0]
            0x08, 
            0x60, 
            //BX LR
            0x70, 
            0x47,
            (byte)address, 
                (byte)(address >> 8), 
                (byte)(address >> 16), 
                (byte)(address >> 24)
            };

            //Write Code to RAM
            ans = ispWriteToRAM(ConnectedDevice.ProgrammingType.CommandBuffAddress, data);

            // Each step runs only if the previous one returned CMD_SUCCESS, and the first failing
            // answer is returned.
            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                //Unlock
                ans = ispUnlock();
            }

            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                //execute
                ans = ispGo(ConnectedDevice.ProgrammingType.CommandBuffAddress);
            }

            return ans;
        }
        #endregion

        /// <summary>
        /// This method pads the data with dummy bytes to a multiple of 4 and writes it to the ram.
        /// </summary>
        /// <param name="address">ram address</param>
        /// <param name="data">data to be written to the ram at address</param>
        private IspAnswer loadDataToRam(uint address, byte[] data)
        {
            // The length is rounded up to a multiple of 4 with zero bytes. For example, 10 bytes
            // become 12, while 8 stays 8.
            byte[] ram_data = new byte[data.Length % 4 == 0 ? data.Length : (data.Length / 4 + 1) * 4];

            //We need to have a multiple of 4 bytes! This means adding some trash!
            data.CopyTo(ram_data, 0);

            return ispWriteToRAM(address, ram_data);
        }

        /// <summary>
        /// This method will read RAM without data processing or anything
        /// </summary>
        /// <param name="address">ram address</param>
        /// <param name="size">bytes to read</param>
        /// <param name="data">read data</param>
        private IspAnswer readDataFromRam(uint address, uint size, ref byte[] data)
        {
            IspAnswer ans = new IspAnswer();

            // Reads the length rounded up to a multiple of 4 but copies back only size bytes, so
            // size 5 reads 8 and copies 5. data must already hold at least size bytes, or
            // Array.Copy throws. A read that brings fewer bytes fails with the default answer.
            uint inRamDataSize = size % 4 == 0 ? size : (size / 4 + 1) * 4;

            byte[] ram_data = new byte[inRamDataSize];

            ans = ispReadMemory(address, inRamDataSize, ref ram_data);

            if (ram_data.Length >= size)
            {
                Array.Copy(ram_data, 0, data, 0, size);
            }
            else
            {
                ans = new IspAnswer();
            }

            return ans;
        }

        /// <summary>
        /// Execute in RAM on the device
        /// </summary>
        /// <param name="address">address in ram</param>
        /// <param name="unlock">unlock the device before execution</param>
        /// <returns>Answer which contains informations</returns>
        private IspAnswer executeInRam(uint address, bool unlock = true)
        {
            IspAnswer ans = new IspAnswer();

            if (unlock)
            {
                ans = ispUnlock();
                if (ans.Type == IspAnswerType.CMD_SUCCESS)
                {
                    ans = ispGo(address);
                }
            }
            else
            {
                ans = ispGo(address);
            }

            return ans;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public NxpISP()
        {
            Connected = false;
            Device = new LpcDevice();
            ConnectedDevice = new LpcDevice();
        }

        /// <summary>
        /// Constructor that opens the serial port
        /// </summary>
        /// <param name="device">device on which new data should be uploaded</param>
        /// <param name="comPort">serial port name</param>
        /// <param name="baudRate">baud rate</param>
        public NxpISP(LpcDevice device, string comPort, int baudRate = 9600) : this()
        {

            // Connected stays false until Connect or Connect17 succeeds, even though the port is
            // opened here.
            Connected = false;
            Device = device;
            try
            {
                com = new SerialPort(comPort);
                // WriteLine ends every command with CR only. ReadTimeout bounds each single-byte
                // read at 1000 ms.
                com.NewLine = "\r";
                com.BaudRate = baudRate;
                com.ReadTimeout = 1000;
                com.Open();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Disconstructor
        /// </summary>
        ~NxpISP()
        {
            Dispose(false);
        }

        /// <summary>
        /// Combination of Dispose and Free Managed Objects
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected Dispose
        /// Dispose of all managed, unmanaged and disable finalization
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose closes the port. The finalizer path just marks the object
            // disposed.
            if (!this.disposed)
            {
                if (disposing)
                {
                    Connected = false;
                    if (com != null && com.IsOpen)
                    {
                        com.Close();
                    }
                    Device = null;
                    com = null;
                }
                disposed = true;
            }
        }

        #region Synchronization
        /// <summary>
        /// Make sure the right software pack is loaded
        /// </summary>
        /// <param name="comBaudrate">default baud rate is 9600</param>
        /// <returns></returns>
        public IspAnswer Connect17(int comBaudrate = 9600)
        {
            IspAnswer ans = new IspAnswer();

            bool success = false;
            try
            {
                // Tries five times at the current baud rate, then twice more after switching the
                // port to 115200. ans carries the outcome of the last attempt.
                int trys = 5;
                while (trys > 0)
                {
                    com.Write($"CYBTLDR 115200\r\n");
                    Thread.Sleep(100);
                    if (ispReadLine() == $"CYBTLDR 115200")
                    {
                        com.BaudRate = 115200;
                        ans.Type = IspAnswerType.CMD_SUCCESS;
                        ans.Data = "Connected";
                        success = true;
                        break;
                    }
                    else
                    {
                        ans.Type = IspAnswerType.INVALID_BAUD_RATE;
                        ans.Data = "BaudRateError";
                        trys--;
                    }
                }

                if (!success)
                {
                    //If Transmition failes with 9600 baud - take 115200 and try again.
                    trys = 2;
                    com.BaudRate = 115200;
                    while (trys > 0)
                    {
                        com.Write($"CYBTLDR 115200\r\n");
                        Thread.Sleep(100);
                        if (ispReadLine() == $"CYBTLDR 115200")
                        {
                            ans.Type = IspAnswerType.CMD_SUCCESS;
                            ans.Data = "Connected";
                            success = true;
                            break;
                        }
                        else
                        {
                            ans.Type = IspAnswerType.INVALID_BAUD_RATE;
                            ans.Data = "BaudRateError";
                            trys--;
                        }
                    }
                }
            }
            catch
            {
                if (success)
                    Disconnect();
                throw;
            }
            finally
            {
                // Runs even on failure, so bridge execution after this call never unlocks first.
                unlock_execute = false;
                Connected = success;
            }
            return ans;
        }

        /// <summary>
        /// Put device in ISP mode and identify the connected device.
        /// </summary>
        /// <param name="partIds">accepted part IDs (null - any)</param>
        /// <returns></returns>
        public IspAnswer Connect(List<uint> partIds = null)
        {
            IspAnswer ans = new IspAnswer();

            bool success = false;
            try
            {
                // The first byte of the reply to "?" decides which of the three paths below is
                // taken.
                com.Write("?");

                int ch = ispReadByte();
                // The 'S' has already been consumed, so the rest of the line is checked for
                // "ynchronized".
                if (ch == 'S')
                {
                    //synchronized OK received
                    string str2 = ispReadLine();
                    if (str2.Contains("ynchronized"))
                    {
                        com.WriteLine("Synchronized");
                        // Second part - synchronizing parameters
                        ispReadLine();
                        if (ispReadLine() == "OK")
                        {
                            com.WriteLine("12000");
                            ispReadLine();
                            if (ispReadLine() == "OK")
                            {
                                // Echo is switched off so that later commands read the return code
                                // as the first line.
                                com.WriteLine("A 0");
                                ispReadLine();
                                if (ispReadLine() == "0")
                                {
                                    success = true;
                                }
                            }
                        }
                    }
                }
                else if (ch == '?')
                {
                    com.Write("\x1B");
                    if (ispReadByte() == 27)
                    {
                        com.WriteLine("A 0");
                        ispReadLine();
                        if (ispReadLine() == "0")
                        {
                            success = true;
                        }
                    }
                }
                else
                {
                    //if controller is in ISP mode, we must use this method
                    com.Write("\x1B");
                    com.WriteLine("A 1"); // Enable Echo
                    if (ispReadLine() == "0")
                    {
                        com.WriteLine("A 0"); // Disable Echo
                        ispReadLine();
                        if (ispReadLine() == "0")
                        {
                            success = true;
                        }
                    }
                }
            }
            catch
            {
                if (success)
                    Disconnect();

                throw;
            }
            finally
            {
                // Identification runs in finally, but only after a successful handshake. Connected
                // is set first so that the J command is actually sent.
                if (success)
                {
                    Connected = success;
                    //Identify the connected device
                    uint partId = 0;
                    // If the ID reply cannot be parsed, partId stays 0, ConnectedDevice is left
                    // unchanged and the partIds filter is skipped.
                    var pIdAns = ispReadPartID();
                    if (pIdAns.Data.StartsWith("0x"))
                    {
                        pIdAns.Data = pIdAns.Data.Substring(2);
                        if (uint.TryParse(pIdAns.Data, System.Globalization.NumberStyles.HexNumber, null, out partId))
                        {
                            var devices = new LpcDevices(true);
                            ConnectedDevice = devices.FindDevice((partId));
                        }

                    }

                    if (partIds != null && partId != 0)
                    {
                        // An ID not in partIds leaves the link disconnected, with WRONG_DEVICE_ID.
                        if (!partIds.Contains(partId))
                        {
                            success = false;
                            ans.Type = IspAnswerType.WRONG_DEVICE_ID;
                            ans.Data = "Wrong Device ID";
                            Connected = success;
                        }
                        else
                        {
                            ans.Type = IspAnswerType.CMD_SUCCESS;
                            ans.Data = "Connected";
                        }
                    }
                    else
                    {
                        ans.Type = IspAnswerType.CMD_SUCCESS;
                        ans.Data = "Connected";
                    }
                }
            }
            return ans;
        }

        /// <summary>
        /// Disconnect from uc
        /// </summary>
        /// <returns>IspAnswer with result information</returns>
        public IspAnswer Disconnect()
        {
            IspAnswer ans = new IspAnswer();

            // Sends ESC and turns echo back on, then drops the two reply lines.
            if (Connected)
            {
                // Return to ISP Mode
                com.Write("\x1B");
                com.WriteLine("A 1"); // Enable Echo

                ispReadLine();
                ispReadLine();
                Connected = false;

                ans.Type = IspAnswerType.CMD_SUCCESS;
                ans.Data = "Discnnected";
            }
            else
            {
                ans.Type = IspAnswerType.NOT_CONNECTED;
                ans.Data = "Isp was not connected";
            }
            return ans;
        }

        /// <summary>
        /// Read controllers identification numbers (UID, part ID, etc.)
        /// </summary>
        /// <returns>IspAnswer with result information on CMD_SUCCESS partId, bootloader version, UID[0..3] readed</returns>
        public IspAnswer GetFullId()
        {
            IspAnswer ans = new IspAnswer();
            // Type is always CMD_SUCCESS; failed sub-commands show only as empty parts. Data looks
            // like "0x4D2_1.7_1 2 3 4".
            ans.Type = IspAnswerType.CMD_SUCCESS;
            ans.Data =
                ispReadPartID().Data + "_" +
                ispReadBootCodeV().Data + "_" +
                ispReadSerialNumber().Data;
            return ans;
        }

        #endregion

        #region Read / write and program
        /// <summary>
        /// Read data from flash or RAM
        /// </summary>
        /// <param name="startAddress">Address to read from</param>
        /// <param name="size">Data size in bytes</param>
        /// <returns></returns>
        public byte[] ReadData(uint startAddress, uint size)
        {
            byte[] data = null;
            // Addresses below 0x1000 lie in the remappable first 4 KB. Flash is mapped in for the
            // read and the boot mapping is restored afterwards. data stays null when the read is
            // rejected.
            if (startAddress < 0x1000)
            {
                this.setRegisterByte(
                    ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                    ConnectedDevice.ProgrammingType.MemRemapRegisterValueFlash);
            }

            this.ispReadMemory(startAddress, size, ref data);

            if (startAddress < 0x1000)
            {
                this.setRegisterByte(
                    ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                    ConnectedDevice.ProgrammingType.MemRemapRegisterValueBoot);
            }
            return data;
        }

        /// <summary>
        /// Writes the data (exec, resource) to flash
        /// </summary>
        /// <param name="sector">Flash sector to write to</param>
        /// <param name="startAddress">Start address for data</param>
        /// <param name="data">data to write</param>
        /// <returns></returns>
        public IspAnswer WriteData(uint sector, uint startAddress, byte[] data)
        {
            IspAnswer ans = new IspAnswer();
            // Only lengths that are multiples of 256 go through. Otherwise nothing is written and
            // the default answer, INVALID_CODE, is returned.
            if (data.Length % 256 == 0)
            {
                // Order matters: the data goes to the RAM buffer, the sector is prepared and the
                // chip unlocked, and only then is it copied. The answer of the first failing step
                // is returned.
                ans = this.ispWriteToRAM(ConnectedDevice.ProgrammingType.DataBuffAddress, data);
                if (ans.Type == IspAnswerType.CMD_SUCCESS)
                {
                    ans = this.ispPrepareS(sector, sector);
                    if (ans.Type == IspAnswerType.CMD_SUCCESS)
                    {
                        ans = this.ispUnlock();
                        if (ans.Type == IspAnswerType.CMD_SUCCESS)
                        {
                            ans = this.ispCopyRAMToFlash(startAddress, ConnectedDevice.ProgrammingType.DataBuffAddress, (uint)data.Length);
                            if (ans.Type == IspAnswerType.CMD_SUCCESS)
                            {
                                ans.Data = data.Length.ToString() + "bytes written";
                            }
                        }
                    }
                }
            }
            return ans;
        }


        /// <summary>
        /// Compares the data with the device memory
        /// </summary>
        /// <param name="startAddress">Address to compare with</param>
        /// <param name="data">expected data</param>
        /// <returns></returns>
        public IspAnswer VerifyData(uint startAddress, byte[] data)
        {
            IspAnswer ans = new IspAnswer();

            // The expected data is staged at DataBuffAddress and compared on the device against
            // startAddress. Its length must be a multiple of 4 for both steps.
            ans = this.ispWriteToRAM(ConnectedDevice.ProgrammingType.DataBuffAddress, data);
            if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                // Uses the same remapping for addresses below 0x1000 as ReadData.
                if (startAddress < 0x1000)
                {
                    this.setRegisterByte(
                        ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                        ConnectedDevice.ProgrammingType.MemRemapRegisterValueFlash);
                }

                ans = this.ispCompare(
                    ConnectedDevice.ProgrammingType.DataBuffAddress,
                    startAddress,
                    (uint)data.Length);

                if (startAddress < 0x1000)
                {
                    this.setRegisterByte(
                        ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                        ConnectedDevice.ProgrammingType.MemRemapRegisterValueBoot);
                }

                if (ans.Type == IspAnswerType.CMD_SUCCESS)
                {
                    ans.Data = "OK";
                }
                else
                {
                    // After COMPARE_ERROR, the appended text is the offset line read by
                    // ispCompare.
                    ans.Data = "Verify Error" + ans.Data;
                }
            }
            return ans;
        }

        #endregion

        #region I2C preemtive

        /// <summary>
        /// Loads the i2c.bridge code to RAM
        /// </summary>
        /// <returns></returns>
        public IspAnswer initI2CBridge(byte[] bridge_code_data)
        {
            // The 8-byte area at 0x10001000 is zeroed before the bridge code is loaded, then read
            // back. The answer to that read is what gets returned.
            IspAnswer ispAnswer = loadDataToRam(0x10001000, new byte[8]);

            if (ispAnswer.Type == IspAnswerType.CMD_SUCCESS)
            {
                ispAnswer = loadDataToRam(0x10000600, bridge_code_data);

                if (ispAnswer.Type == IspAnswerType.CMD_SUCCESS)
                {
                    byte[] temp = new byte[8];
                    ispAnswer = readDataFromRam(0x10001000, 8, ref temp);
                }
            }
            return ispAnswer;
        }

        /// <summary>
        /// Sends a triger to the i2c.bridge on the NXP. The Array holds the required data. All the classes/structures of the data must be known.
        /// </summary>
        /// <param name="data">the data to be handled by the bridge. (like Register addres, RnW etc) must be multiple of 4</param>
        /// <param name="rx_data"></param>
        /// <returns></returns>
        public IspAnswer ExecuteI2CBridge(byte[] data, ref byte[] rx_data)
        {
            //Store the i2c.bridge configuration data to RAM!
            IspAnswer ispAnswer = loadDataToRam(0x10001000, data);

            if (ispAnswer.Type == IspAnswerType.CMD_SUCCESS)
            {
                //Execute
                ispAnswer = executeInRam(0x10000600, this.unlock_execute);
            }

            //If the Bridge is ready and this is no *write* command, get the result
            if (ispAnswer.Type == IspAnswerType.CMD_SUCCESS)
            {
                // data[2] is the number of bytes to read back, and 0 means no read-back. data
                // needs at least 3 bytes, and rx_data at least that many bytes.
                uint data_length = data[2];

                //If we were trying to read, get the received data
                if (data_length > 0)
                {
                    // Results start 4 bytes past the configuration area (0x10001000 + 4).
                    ispAnswer = readDataFromRam(0x10001004, data_length, ref rx_data);
                }
            }

            return ispAnswer;
        }
        #endregion

        #region Erase 

        /// <summary>
        /// Returns, if the controller is clear or has written sectors
        /// </summary>
        /// <returns></returns>
        public IspAnswer BlankCheck()
        {
            bool flash_blank = false;
            bool sectors_blank = false;

            IspAnswer ans = new IspAnswer();
            // Sector 0 is checked with flash mapped in, and the rest with the boot mapping
            // restored. Both checks must pass for "Device blank".
            this.setRegisterByte(
                ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                ConnectedDevice.ProgrammingType.MemRemapRegisterValueFlash);

            if ((ans = ispBlankCheckS(0, 0)).Type == IspAnswerType.CMD_SUCCESS)
            {
                flash_blank = true;
            }

            this.setRegisterByte(
                ConnectedDevice.ProgrammingType.MemRemapRegisterAddress,
                ConnectedDevice.ProgrammingType.MemRemapRegisterValueBoot);

            if ((ans = ispBlankCheckS(1, ConnectedDevice.SectorsCount - 1)).Type == IspAnswerType.CMD_SUCCESS)
            {
                sectors_blank = true;
            }
            if (flash_blank & sectors_blank)
            {
                ans.Type = IspAnswerType.CMD_SUCCESS;
                ans.Data = "Device blank";
            }
            else
            {
                ans.Type = IspAnswerType.DEVICE_NOT_BLANK;
                ans.Data = "Device not blank";
            }

            return ans;
        }
        /// <summary>
        /// Erases the Sectors
        /// </summary>
        /// <param name="sector"></param>
        public IspAnswer EraseSector(uint sector)
        {
            IspAnswer ans;
            // Erases only when the blank check reports SECTOR_NOT_BLANK. An already blank sector
            // returns CMD_SUCCESS with "Sector Blank".
            if ((ans = ispBlankCheckS(sector, sector)).Type == IspAnswerType.SECTOR_NOT_BLANK)
            {
                if ((ans = ispPrepareS(sector, sector)).Type == IspAnswerType.CMD_SUCCESS)
                {
                    if ((ans = ispUnlock()).Type == IspAnswerType.CMD_SUCCESS)
                    {

                        if ((ans = ispEraseS(sector, sector)).Type == IspAnswerType.CMD_SUCCESS)
                        {
                            ans.Data = "Sector Erased OK";
                        }
                        else if (sector == 0 && ans.Type == IspAnswerType.CODE_READ_PROTECTION_ENABLED)
                        {
                            // When sector 0 is refused with CODE_READ_PROTECTION_ENABLED, the
                            // whole chip is erased instead.
                            if ((ans = EraseAll()).Type == IspAnswerType.CMD_SUCCESS)
                            {
                                ans.Data = "Device Erased OK";
                            }
                        }
                    }
                }
            }
            else if (ans.Type == IspAnswerType.CMD_SUCCESS)
            {
                ans.Data = "Sector Blank";
            }
            // Any failure replaces Data, so the blank-check details are lost.
            if (ans.Type != IspAnswerType.CMD_SUCCESS)
            {
                ans.Data = "Erase Error";
            }
            return ans;
        }

        /// <summary>
        /// Erases the complete flash
        /// </summary>
        public IspAnswer EraseAll()
        {

            IspAnswer ans;
            // Whole-chip form of EraseSector, covering sectors 0 to SectorsCount - 1. A blank chip
            // returns the blank check's CMD_SUCCESS unchanged.
            if ((ans = ispBlankCheckS(0, ConnectedDevice.SectorsCount - 1)).Type == IspAnswerType.SECTOR_NOT_BLANK)
            {
                if ((ans = ispPrepareS(0, ConnectedDevice.SectorsCount - 1)).Type == IspAnswerType.CMD_SUCCESS)
                {
                    if ((ans = ispUnlock()).Type == IspAnswerType.CMD_SUCCESS)
                    {

                        if ((ans = ispEraseS(0, ConnectedDevice.SectorsCount - 1)).Type == IspAnswerType.CMD_SUCCESS)
                        {
                            ans.Data = "Erased OK";
                        }
                    }
                }
            }
            if (ans.Type != IspAnswerType.CMD_SUCCESS)
            {
                ans.Data = "Erase Error";
            }
            return ans;
        }
        #endregion
    }
}
