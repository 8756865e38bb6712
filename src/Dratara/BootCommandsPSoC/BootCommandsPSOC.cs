using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dratara.PsocBootloader;
using Dratara.BootCommands;

/*
 * Definitions of bootloader commands
 * This file holds all the implementations for all the bootloader commands 
 * for PSoC5LP / PSoC4
 */
namespace Dratara.BootCommandsPSoC
{
    /// <summary>
    /// Implementation of the basic Interface
    /// defines the basic members that are common throughout all the bootloader commands
    /// </summary>
    public class BootCommandsPSoc : IBootCommands
    {
        public CommandCheckSumType CheckSumType { get; internal set; }

        public int CommandId { get; internal set; }

        public int CommandResultId { get; internal set; }

        public int DefaultDelay { get; internal set; }

        public Int16 TxSize
        {
            // Frame overhead is 7 bytes: start, command, two length bytes, two checksum bytes, and
            // the end byte.
            get { return (Int16)(TxDataSize + 7); }
        }

        public Int16 RxSize
        {
            // A negative RxDataSize means no answer is expected, so the expected receive size is
            // 0.
            get { return (Int16)(RxDataSize >= 0 ? RxDataSize + 7 : 0); }
        }

        public byte[] TxData { get; internal set; }

        public byte[] RxData { get; internal set; }

        public Int16 TxDataSize { get; internal set; }

        public Int16 RxDataSize { get; internal set; }

        
        /// <summary>
        /// repeat the command because is a point
        /// </summary>
        public bool RepeatPoint { get; internal set; }


        /// <summary>
        /// Default constructor for empty command
        /// </summary>
        public BootCommandsPSoc()
        {
            CheckSumType = CommandCheckSumType.Sum;
            CommandId = (int)(CommandsPSocNames.CmdInvalid);
            CommandResultId = (int)(CommandsPSocNames.CmdInvalid);
            TxDataSize = 0;
            RxDataSize = 0;
            DefaultDelay = 0;
            TxData = null;
            RxData = null;
            RepeatPoint = true;
        }

        /// <summary>
        /// Specific constructor for all the commands it makes the bootloader command frame
        /// All the commands are messages that are already in the right format this means 
        /// that we represent the complete messages in this structure
        /// </summary>
        /// <param name="commandName">Command name</param>
        /// <param name="txData">Tx message data array</param>
        /// <param name="txDataSize">Tx message data array data length</param>
        /// <param name="rxDataSize">Rx message data array data length</param>
        /// <param name="defaultDelay">Default delay of the message</param>
        /// <param name="checkSumType">Check sum type SUM or CRC</param>
        protected void BootCommandsPSocSet(CommandsPSocNames commandName, byte[] txData, Int16 txDataSize, Int16 rxDataSize, int defaultDelay = 0, CommandCheckSumType checkSumType = CommandCheckSumType.Sum)
        {
            CheckSumType = checkSumType;
            CommandId = (int)(commandName);
            CommandResultId = (int)(CommandsPSocNames.CmdInvalid);

            TxDataSize = txDataSize;
            RxDataSize = rxDataSize;
            DefaultDelay = defaultDelay;

            TxData = txData;

            // Pre-sizes the receive buffer to a full frame; AddAnswer replaces it with the actual
            // answer.
            if (RxDataSize >= 0)
                RxData = new byte[rxDataSize + 7];

            RepeatPoint = true;
            
        }
        /// <summary>
        /// Specific constructor for all the commands it makes the bootloader command frame
        /// All the commands are messages that are already in the right format this means 
        /// that we represent the complete messages in this structure
        /// </summary>
        /// <param name="commandName">Command name</param>
        /// <param name="txData">Tx message data array</param>
        /// <param name="txDataSize">Tx message data array data length</param>
        /// <param name="rxDataSize">Rx message data array data length</param>
        /// <param name="defaultDelay">Default delay of the message</param>
        /// <param name="checkSumType">Check sum type SUM or CRC</param>
        public BootCommandsPSoc(CommandsPSocNames commandName, byte[] txData, Int16 txDataSize, Int16 rxDataSize, int defaultDelay = 0, CommandCheckSumType checkSumType = CommandCheckSumType.Sum)
        {
            BootCommandsPSocSet(commandName, txData, txDataSize, rxDataSize, defaultDelay, checkSumType);
        }
        /// <summary>
        /// get the command message converted to raw data if not null
        /// </summary>
        /// <returns>null if error on the Message Tx data</returns>
        public byte[] GetTxRawBuff()
        {
            try
            {
                // A frame is built only for a valid command whose TxData length matches
                // TxDataSize. Otherwise null is returned.
                if ((CommandId != (int)(CommandsPSocNames.CmdInvalid)) && (
                    (TxDataSize == 0) || ((TxData != null) && (TxData.Length == TxDataSize))
                   ))
                {
                    byte[] RawData = new byte[TxDataSize + 7];

                    RawData[0] = (byte)CommandPsocFrameElem.FrameStart;
                    RawData[1] = (byte)CommandId;
                    // The length field is little-endian, unlike the big-endian fields in the cyacd
                    // records.
                    RawData[2] = (byte)(TxDataSize & 0xff);
                    RawData[3] = (byte)((TxDataSize >> 8) & 0xff);

                    for (int index = 0; index < TxDataSize; index++)
                    {
                        RawData[4 + index] = TxData[index];
                    }

                    // Computed after the payload is copied, because the sum covers bytes 0 through
                    // 4+TxDataSize-1.
                    ushort checksum = CommandCheckSum(RawData, CheckSumType);

                    RawData[RawData.Length - 3] = (byte)(checksum & 0xff);
                    RawData[RawData.Length - 2] = (byte)((checksum >> 8) & 0xff);
                    // Every frame ends with 0x17. InterpretRawAnswer checks for this byte at
                    // position 7+len-1.
                    RawData[RawData.Length - 1] = (byte)CommandPsocFrameElem.FrameStop;

                    return RawData;
                }
            }
            catch
            {
                throw;
            }

            return null;
        }
        /// <summary>
        /// Adds to the message command the Rx buffer
        /// </summary>
        /// <param name="answer">Read Buffer</param>
        /// <returns></returns>
        public int AddAnswer(byte[] answer)
        {
            int result = (int)(CommandsPSocNames.CmdInvalid);
            if (RxDataSize >= 0)
            {

                // Answers longer than the expected frame are cut to RxSize before they are
                // checked.
                int AnswerSize = (answer.Length > RxSize) ? RxSize : answer.Length;

                RxData = new byte[AnswerSize];
                Array.Copy(answer, 0, RxData, 0, AnswerSize);

                result = InterpretResult();

                // Payload fields are decoded only after the frame checks pass and the status is
                // SUCCESS.
                if (result == (int)(CommandsPSocNames.SUCCESS))
                {
                    parseData();
                }

            }
            else
            {
                // Commands with no answer, such as ExitBootloader, count as successful without
                // checking anything.
                result = (int)(CommandsPSocNames.SUCCESS);
            }

            return result;
        }
        /// <summary>
        /// Interprets the receiving buffer checks the start/end message frame bytes and the checksum
        /// </summary>
        /// <param name="rawData">receiving buffer</param>
        /// <returns></returns>
        private int InterpretRawAnswer(byte[] rawData)
        {
            if ((rawData != null) && (rawData.Length >= 7))
            {
                //First byte
                if (rawData.First() == (byte)CommandPsocFrameElem.FrameStart)
                {
                    // Reads the little-endian length from bytes 2..3, matching how GetTxRawBuff
                    // writes it.
                    System.UInt16 DataSize = System.BitConverter.ToUInt16(rawData, 2);
                    if ((rawData.Length >= (7 + DataSize)) && (rawData[7 + DataSize - 1] == (byte)CommandPsocFrameElem.FrameStop))
                    {
                        // The received checksum is checked with the default Sum type, whatever
                        // CheckSumType is set.
                        if (CommandCheckSum(rawData) == System.BitConverter.ToUInt16(rawData, 4 + DataSize))
                        {
                            // Byte 1 of a response carries the status code, which is compared
                            // against SUCCESS.
                            CommandResultId = rawData[1];
                            // Cast to byte, so lengths above 255 lose their high byte.
                            RxDataSize = (byte)DataSize;
                        }
                        else
                        {
                            //Error rcv checksum don't match
                            CommandResultId = (int)(CommandsPSocNames.CmdInvalidCheckChecksumMismatch);
                        }

                    }
                    else
                    {
                        //Rcv Frame is smaller than data or the end byte doesn't match
                        CommandResultId = (int)(CommandsPSocNames.CmdInvalidMessageTooSmall);
                    }
                }
            }
            else
            {
                //Null rcv buffer
                CommandResultId = (int)(CommandsPSocNames.CmdInvalidRcvBuffNull);
            }
            return CommandResultId;

        }


        /// <summary>
        /// Checksum of the message
        /// </summary>
        /// <param name="rawData">Rx buffer</param>
        /// <param name="checkSumType">CRC or sum type</param>
        /// <returns>CRC or SUM</returns>
        private ushort CommandCheckSum(byte[] rawData, CommandCheckSumType checkSumType = CommandCheckSumType.Sum)
        {
            ushort checksum = 0;
            // The sum covers the 4 header bytes plus the payload length given in the frame.
            int DataSize = System.BitConverter.ToUInt16(rawData, 2) + 4;


            if (checkSumType == CommandCheckSumType.Sum)
            {
                for (int index = 0; index < DataSize; index++)
                {
                    checksum += rawData[index];
                }
                // Two's complement of the 16-bit sum. For example, a sum of 0x0105 gives 0xFEFB.
                checksum = (ushort)(1 + (ushort)(~checksum));
            }
            else
            {
                new Exception("Not implemented checkum type CRC16");
            }

            return checksum;
        }

        /// <summary>
        /// parsing method that gets all the CommandBootloader data comming from Rx buffer
        /// </summary>
        virtual public void parseData()
        {
        }
        /// <summary>
        /// Interprets the command raw result data it uses  a private method
        /// </summary>
        /// <returns></returns>
        public int InterpretResult()
        {
            return InterpretRawAnswer(RxData);
        }

        override public string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("C:");
            sb.Append(CommandId);
            sb.Append(" R:");
            sb.Append(CommandResultId);
            return sb.ToString();
        }

    }



    /// <summary>
    /// The Flash Checksum command calculates the checksum over the entire PSoC device flash
    /// </summary>
    public class BootCommandsPSocCmdVerifyChecksum : BootCommandsPSoc
    {
        public byte ChecksumCheckResult { get; private set; }
        /// <summary>
        /// Specific constructor 
        /// </summary>
        public BootCommandsPSocCmdVerifyChecksum():base(CommandsPSocNames.CmdVerifyChecksum, null, 0, 1)
        {
        }
        /// <summary>
        /// this method gets the Application status checksum
        /// </summary>
        public override void parseData()
        {
            // Offset 4 is the first payload byte, right after the start, status and length bytes.
            ChecksumCheckResult = RxData[4];
        }
    }

    /// <summary>
    /// The Get Flash Size command returns the first and last row numbers (within the Flash Array) that
    /// have been assigned to the Bootloadable Application. This information can be used to help in
    /// determining if the Bootloadable Application will fit in the remaining available Flash.
    /// </summary>
    public class BootCommandsPSocCmdGetFlashSize : BootCommandsPSoc
    {

        public UInt16 FirstRowNumber { get; private set; }
        public UInt16 LastRowNumber { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="flashId">1 byte that corresponds to the flash Id we are getting this data</param>
        public BootCommandsPSocCmdGetFlashSize(byte flashId) : base(CommandsPSocNames.CmdGetFlashSize, new byte[] { flashId }, 1, 4)
        {

        }
        public override void parseData()
        {
            // Payload bytes 0..1 hold the first row and bytes 2..3 the last row, both
            // little-endian.
            FirstRowNumber = BitConverter.ToUInt16(RxData, 4);
            LastRowNumber = BitConverter.ToUInt16(RxData, 6);
        }

    }

    /// <summary>
    /// The Get Application Status command returns the validity and active information for an existing
    /// Bootloadable Application.
    /// </summary>
    public class BootCommandsPSocCmdGetAppStatus : BootCommandsPSoc
    {
        public byte ValidApp { get; private set; }
        public byte ActiveApp { get; private set; }


        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="appNumber">Applicaton 0 or 1</param>
        public BootCommandsPSocCmdGetAppStatus(byte appNumber) : base(CommandsPSocNames.CmdGetAppStatus, new byte[] { appNumber }, 1, 2)
        {
        }

        /// <summary>
        /// this method gets the Application status 
        /// </summary>
        public override void parseData()
        {
            ValidApp = RxData[4];
            ActiveApp = RxData[5];
        }

    }

    /// <summary>
    /// The Erase Row command will erase all the previously loaded data of the specified row.All rows 
    /// have to be individually erased before re - programming.
    /// </summary>
    public class BootCommandsPSocCmdEraseRow : BootCommandsPSoc
    {
        public BootCommandsPSocCmdEraseRow (byte flashId, UInt16 rowNumber)
            : base(CommandsPSocNames.CmdEraseRow, new byte[] { flashId, 
                (byte)(rowNumber & 0xff), 
                (byte)((rowNumber >> 8) & 0xff)
            }  //Tx Data
            , 3 //Tx data size
            , 0) // no Rx data
        {
        }

        public override void parseData()
        {
            //Nothing to do here because it doesn't accept output parameters
        }
    }

    /// <summary>
    /// The Sync command is typically used by the host to synchronize with the bootloader. This is used
    /// to undo actions that may have occurred due to lost packets caused by noise on the
    /// communications medium.
    /// </summary>
    public class BootCommandsPSocCmdSync : BootCommandsPSoc
    {
        public BootCommandsPSocCmdSync() : base(CommandsPSocNames.CmdSync, null, 0, 0)
        {
        }

        public override void parseData()
        {
            //Void method
        }
    }
    /// <summary>
    /// The Set Active Application command sets the Bootloadable Application as active. This is only
    /// necessary in a dual application bootloader when doing upgrades, because the inactive
    /// application is not run when the device is reset.
    /// </summary>
    public class BootCommandsPSocCmdSetActiveApp : BootCommandsPSoc
    {
        public BootCommandsPSocCmdSetActiveApp(byte appNumber) : base(CommandsPSocNames.CmdSetActiveApp, new byte[] { appNumber }, 1, 1)
        {
        }

        public override void parseData()
        {
            //Void method
        }
    }

    /// <summary>
    /// The Send Data command transfers a block of data to the bootloader without programming it
    /// </summary>
    public class BootCommandsPSocCmdSendData : BootCommandsPSoc
    {
        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="rawData">Raw data</param>
        public BootCommandsPSocCmdSendData(byte[] rawData)
        {
            byte[] TempBuffer = new byte[rawData.Length];
            rawData.CopyTo(TempBuffer, 0);

            BootCommandsPSocSet(CommandsPSocNames.CmdSendData, TempBuffer, (Int16)TempBuffer.Length, 0, 0);
        }

        public override void parseData()
        {
            //this command doestn't have data back
        }
    }

    /// <summary>
    /// The EnterChecksum command is sent to enter bootloader mode and determine the PSoC device
    /// silicon ID, Silicon revision, and the bootloader version in the column latches of Flash; this can
    /// then be used to verify the host is communicating with the proper PSoC device. The bootloader
    /// version is composed of major version, minor version, and version configuration ID.The
    /// bootloader version is returned by the bootloader in the order: byte 0 - major version, byte
    /// 1 - minor version, byte 2 - configuration ID.
    /// </summary>
    public class BootCommandsPSocCmdEnterBootloader : BootCommandsPSoc
    {
        public uint RxSiliconID { get; private set; }
        public byte RxSiliconRev { get; private set; }
        public uint RxBootVersion { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        public BootCommandsPSocCmdEnterBootloader():base(CommandsPSocNames.CmdEnterBootloader, null, 0, 8)
        {
        }

        /// <summary>
        /// this method gets the received Enter bootloader information
        /// </summary>
        public override void parseData()
        {
            // Needs 4 header bytes plus 8 payload bytes; shorter answers leave the properties at
            // their defaults.
            if (RxData.Length >= 12)
            {
                RxSiliconID = BitConverter.ToUInt32(RxData, 4);
                RxSiliconRev = RxData[8];
                // The version is put together from three bytes in order: major as the low byte,
                // then minor, then configuration ID.
                RxBootVersion = RxData[9] + ((uint)RxData[10] << 8) + ((uint)RxData[11] << 16);
            }
        }
    }


    /// <summary>
    /// The Program Row command is used to write a flash row in the PSoC device program memory array.
    /// </summary>
    public class BootCommandsPSocCmdProgramRow : BootCommandsPSoc
    {
        public byte FlashId { get; private set; }
        public UInt16 RowNumber { get; private set; }
        public byte[] RawData { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="flashId">Flash Id</param>
        /// <param name="rowNumber">Row number</param>
        /// <param name="rawData">Raw data</param>
        public BootCommandsPSocCmdProgramRow(byte flashId, UInt16 rowNumber, byte[] rawData)
        {
            FlashId = flashId;
            RowNumber = rowNumber;
            RawData = rawData;


            byte[] TempBuffer = new byte[3 + RawData.Length];
            TempBuffer[0] = FlashId;
            TempBuffer[1] = (byte)RowNumber;
            TempBuffer[2] = (byte)(RowNumber >> 8);
            RawData.CopyTo(TempBuffer, 3);


            // The default delay is 20 for row writes.
            BootCommandsPSocSet(CommandsPSocNames.CmdProgramRow, TempBuffer, (Int16)TempBuffer.Length, 0, 20);
        }

        public override void parseData()
        {
            //this command doestn't have data back
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" FlashId {0} RowNumber {1}", FlashId, RowNumber);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The Program Row command is used to write a flash row in the PSoC device program memory array.
    /// The data is Encrypted
    /// </summary>
    public class BootCommandsPSocCmdDrataraDecryptAndProgram : BootCommandsPSoc
    {
        public byte FlashId { get; private set; }
        public UInt16 RowNumber { get; private set; }
        public byte[] RawData { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="flashId">Flash Id</param>
        /// <param name="rowNumber">Row number</param>
        /// <param name="rawData">Raw data AS Encrypted</param>
        public BootCommandsPSocCmdDrataraDecryptAndProgram(byte flashId, UInt16 rowNumber, byte[] rawData)
        {
            FlashId = flashId;
            RowNumber = rowNumber;
            RawData = rawData;


            byte[] TempBuffer = new byte[3 + RawData.Length];
            TempBuffer[0] = FlashId;
            TempBuffer[1] = (byte)RowNumber;
            TempBuffer[2] = (byte)(RowNumber >> 8);
            RawData.CopyTo(TempBuffer, 3);


            BootCommandsPSocSet(CommandsPSocNames.CmdDrataraDecryptAndProgram, TempBuffer, (Int16)TempBuffer.Length, 0, 20);
        }

        public override void parseData()
        {
            //this command doestn't have data back
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" FlashId {0} RowNumber {1}", FlashId, RowNumber);
            return sb.ToString();
        }
    }
    /// <summary>
    /// The GetChecksum command reports back the check sum of the indicated Row about 1 in a 1 out
    /// </summary>
    public class BootCommandsPSocCmdGetRowChecksum : BootCommandsPSoc
    {
        public Byte RowChecksum { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="flashId">Flash Id</param>
        /// <param name="rowNumber">Row number</param>
        public BootCommandsPSocCmdGetRowChecksum(byte flashId, UInt16 rowNumber) : base(CommandsPSocNames.CmdGetRowChecksum, new byte[] { 
                                                                                                                                    flashId, 
                                                                                                                                    (byte)rowNumber,
                                                                                                                                    (byte)(rowNumber >> 8)
                                                                                                                                  }
                                                                                                                        , 3, 1)
        {
        }

        public override void parseData()
        {
            RowChecksum = RxData[4];
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" RowCheksum {0}", RowChecksum);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The VerifyRow command verifies that the specified row in the PSoC device program memory array
    /// has been correctly programmed.
    /// </summary>
    public class BootCommandsPSocCmdVerifyRow : BootCommandsPSoc
    {
        public byte FlashId { get; private set; }
        public UInt16 RowNumber { get; private set; }
        public byte[] RawData { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="flashId">Flash Id</param>
        /// <param name="rowNumber">Row number</param>
        /// <param name="rawData">Raw data</param>
        public BootCommandsPSocCmdVerifyRow(byte flashId, UInt16 rowNumber, byte[] rawData)
        {
            FlashId = flashId;
            RowNumber = rowNumber;
            RawData = rawData;


            byte[] TempBuffer = new byte[3 + RawData.Length];
            TempBuffer[0] = FlashId;
            TempBuffer[1] = (byte)RowNumber;
            TempBuffer[2] = (byte)(RowNumber >> 8);
            RawData.CopyTo(TempBuffer, 3);


            BootCommandsPSocSet(CommandsPSocNames.CmdVerifyRow, TempBuffer, (Int16)TempBuffer.Length, 0, 20);
        }

        public override void parseData()
        {
            //this command doestn't have data back
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" FlashId {0} RowNumber {1}", FlashId, RowNumber);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Get's the signature of the Psoc this is Dratara signature User programable
    /// </summary>
    public class BootCommandsPSocCmdDrataraGetSignature : BootCommandsPSoc
    {
        public PSoCAppSignature Signature { get; private set; }

        /// <summary>
        /// specific constructor for this command
        /// </summary>
        public BootCommandsPSocCmdDrataraGetSignature() : base(CommandsPSocNames.CmdDrataraGetSignature, null, 0, 56)
        {

        }

        /// <summary>
        /// parse the Rx data
        /// </summary>
        public override void parseData()
        {
            byte[] rawSignature = new byte[56];
            // Copies only the payload, whose length is the answer size minus the 7 framing bytes.
            // Longer answers leave Signature unset.
            if (RxData.Length <= 56+7)
            {
                Array.Copy(RxData, 4, rawSignature, 0, RxData.Length - 7);
                Signature = new PSoCAppSignature(rawSignature);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" Dratara Signature \"{0}\"", Signature);
            return sb.ToString();
        }
    }


    
    
    /// <summary>
    /// The GetMetadata command is used to get the metadata for a given Bootloadable Application. This
    /// included several ad-hoc specific information about the bootloader and the application
    /// </summary>
    public class BootCommandsPSocCmdGetMetadata : BootCommandsPSoc
    {
        public UInt16 BootloaderApplicationVersion
        { get; private set; }
        public UInt16 BootloadableApplicationID
        { get; private set; }
        public UInt16 BootloadableApplicationVersion
        { get; private set; }
        public UInt32 BootloadableApplicationCustomID
        { get; private set; }

        /// <summary>
        /// Specific constructor
        /// </summary>
        /// <param name="application">Application type 0 and 1 dependes on the bootloader implementation</param>
        public BootCommandsPSocCmdGetMetadata(byte application) : base(CommandsPSocNames.CmdGetMetadata, 
            new byte[] {application },
            1, 56
            )
        {
        }
        public override void parseData()
        {
            // Fixed offsets into the received frame; they include the 4-byte header before the
            // payload.
            BootloaderApplicationVersion = BitConverter.ToUInt16(RxData, (22));
            BootloadableApplicationID = BitConverter.ToUInt16(RxData, (24));
            BootloadableApplicationVersion = BitConverter.ToUInt16(RxData, (26));
            BootloadableApplicationCustomID = BitConverter.ToUInt32(RxData, (28));
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.ToString());
            sb.AppendFormat(" BootloaderApplicationVersion {0:X},", BootloaderApplicationVersion);
            sb.AppendFormat(" BootloadableApplicationID {0:X},", BootloadableApplicationID);
            sb.AppendFormat(" BootloadableApplicationVersion {0:X},", BootloadableApplicationVersion);
            sb.AppendFormat(" BootloadableApplicationCustomID {0:X},", BootloadableApplicationCustomID);
            return sb.ToString();
        }
    }

    /// <summary>
    /// The Exit BootLoader command command is sent to the bootloader to run the user image. This
    /// can be sent at any time the bootloader is invoked via the host or after the Flash has been
    /// updated by the user.
    /// </summary>
    public class BootCommandsPSocCmdExitBootloader : BootCommandsPSoc
    {
        /// <summary>
        /// Specific constructor
        /// </summary>
        public BootCommandsPSocCmdExitBootloader() : base(CommandsPSocNames.CmdExitBootloader, null, 0, -1)
        {
            //The isn't Rx answer instead it waits until the device is Reseted.
            RepeatPoint = false;

        }
        public override void parseData()
        {
            //this command doestn't have data back
            //RxSize it isn't applicable because it waits until the device is Reseted
        }
    }
}
