using System;
using System.Collections.Generic;
using System.Linq;
using Dratara.BootCommandsAVR;
using Dratara.BootCommandsPSoC;
using Dratara.CyacdFiles;
using Dratara.IspI2cAvrBridge;
using Dratara.LPCMem;
using Dratara.NxpIsp;
using Dratara.PsocBootloader;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// A PSoC bootloader on its UART (DrataraPsocBootload), and the PSoC and AVR bootloaders one
    /// command at a time, on the board stand-in.
    /// </summary>
    public class BootloaderTests : JobTests
    {
        /// <summary>
        /// Every state PsocProgress receives, in order; the list is not cleared between runs in one
        /// test, so the last entry is always the outcome of the latest run.
        /// </summary>
        private readonly List<PSoCUpdateState> _psocStates = new List<PSoCUpdateState>();

        /// <summary>
        /// Two 128-byte rows, 20 and 21 of array 0, under the silicon ID and revision that
        /// EnterBootloader reports below; type is the firmware type string that the signature check
        /// compares.
        /// </summary>
        private static CyacdFile Encrypted(string type)
        {
            var file = new CyacdFile(new CyacdHeader(0x04C81193, 0x11, type));
            file.AddRecord(new CyacdRecord(0, 20, Image(128, 20)));
            file.AddRecord(new CyacdRecord(0, 21, Image(128, 21)));
            return file;
        }

        /// <summary>
        /// The rows as the board records them: array, row number, then the upper-case hex that
        /// Convert.ToHexString gives for the data.
        /// </summary>
        private static readonly string[] EncryptedRows =
        {
            "0 20 " + Convert.ToHexString(Image(128, 20)),
            "0 21 " + Convert.ToHexString(Image(128, 21))
        };

        private void PsocProgress(uint progress, PSoCUpdateState state)
        {
            _psocStates.Add(state);
        }

        [Fact]
        public void EncryptedCyacdOverTheUart()
        {
            using (var board = new Board("--uart-psoc", "--signature", "BOARD;Stand-in"))
            using (var psoc = new DrataraPsocBootload(board.Port))
            {
                Assert.True(psoc.Connected);
                // The last state is checked as soon as StartProgrammer returns, so the run has
                // ended by then.
                psoc.StartProgrammer(Encrypted("BOARD_v1.2"), PsocProgress);
                Assert.Equal(PSoCUpdateState.Done, _psocStates.Last());
                Assert.Equal(EncryptedRows, board.PsocRows);
            }
            // A path that is no serial device leaves the client unconnected.
            Assert.False(new DrataraPsocBootload(TempFile("no-tty").FullName).Connected);
        }

        [Fact]
        public void AFirmwareTypeTheSignatureDoesNotMatchIsRefused()
        {
            using (var board = new Board("--uart-psoc", "--signature", "BOARD;Stand-in"))
            using (var psoc = new DrataraPsocBootload(board.Port))
            {
                // The board's signature type is BOARD, so a BOARDX firmware is refused before any
                // row is written.
                psoc.StartProgrammer(Encrypted("BOARDX_v1.2"), PsocProgress);
                Assert.Equal(PSoCUpdateState.Error, _psocStates.Last());
                Assert.Empty(board.PsocRows);

                // Passing false as the third argument skips that check, and the same file then
                // programs in full.
                psoc.StartProgrammer(Encrypted("BOARDX_v1.2"), PsocProgress, false);
                Assert.Equal(PSoCUpdateState.Done, _psocStates.Last());
                Assert.Equal(EncryptedRows, board.PsocRows);
            }
        }

        /// <summary>
        /// The board stops answering after the first packet: with the signature check the
        /// missing signature fails the run, without it the unanswered packets do.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APsocThatStopsAnsweringEndsInError(bool verifyType)
        {
            using (var board = new Board("--uart-psoc"))
            using (var psoc = new DrataraPsocBootload(board.Port))
            {
                psoc.StartProgrammer(Encrypted("BOARD_v1.2"), (progress, state) =>
                {
                    PsocProgress(progress, state);
                    // Pausing the board from inside the first progress callback leaves every later
                    // packet unanswered.
                    board.Pause();
                }, verifyType);
                Assert.Equal(PSoCUpdateState.Error, _psocStates.Last());
            }
        }

        [Fact]
        public void PsocCommandsOneAtATime()
        {
            // Row 0 and a metadata row whose bytes make the image's byte sum zero.
            byte[] row = Image(128, 1);
            // Offsets 18, 20, 22 and 24 hold the four values that GetMetadata reads back further
            // down.
            byte[] metadata = new byte[128];
            BitConverter.GetBytes((ushort)0x0102).CopyTo(metadata, 18);
            BitConverter.GetBytes((ushort)0x0304).CopyTo(metadata, 20);
            BitConverter.GetBytes((ushort)0x0506).CopyTo(metadata, 22);
            BitConverter.GetBytes(0x0708090Au).CopyTo(metadata, 24);
            // The last byte makes the byte sum of row and metadata zero mod 256: with
            // metadata[127] still 0, a sum of 0x1234 gives (byte)-0x1234 = 0xCC, and 0x34 + 0xCC
            // wraps to 0.
            metadata[127] = (byte)-(row.Concat(metadata).Sum(b => b));

            using (var board = new Board("--uart-psoc", "--signature", "BOARD;Stand-in"))
            using (var psoc = new DrataraPsocBootload(board.Port))
            {
                // Every command must get an Ok answer; returning the command lets the test read
                // the fields parsed from the reply.
                T Send<T>(T command) where T : BootCommandsPSoc
                {
                    Assert.Equal(DrataraPsocBootloadAnswerType.Ok, psoc.ComSendCommandAndGetAnswer(command).Type);
                    return command;
                }
                // A 128-byte row goes as two halves: SendData carries the first 64 bytes, and
                // ProgramRow carries the other 64 and writes the whole row.
                void Program(ushort number, byte[] data)
                {
                    Send(new BootCommandsPSocCmdSendData(data.Take(64).ToArray()));
                    Assert.Equal(0, Send(new BootCommandsPSocCmdProgramRow(0, number, data.Skip(64).ToArray())).CommandResultId);
                }

                var enter = Send(new BootCommandsPSocCmdEnterBootloader());
                Assert.Equal(0x04C81193u, enter.RxSiliconID);
                Assert.Equal(0x11, enter.RxSiliconRev);
                Assert.Equal(0x011E01u, enter.RxBootVersion);
                var size = Send(new BootCommandsPSocCmdGetFlashSize(0));
                Assert.Equal((0, 255), (size.FirstRowNumber, size.LastRowNumber));

                Program(0, row);
                // With only row 0 programmed the image check gives 0; once the metadata row has
                // made the byte sum zero it gives 1.
                Assert.Equal(0, Send(new BootCommandsPSocCmdVerifyChecksum()).ChecksumCheckResult);
                Program(255, metadata);
                Assert.Equal(new[] { "0 0 " + Convert.ToHexString(row), "0 255 " + Convert.ToHexString(metadata) }, board.PsocRows);
                Assert.Equal(1, Send(new BootCommandsPSocCmdVerifyChecksum()).ChecksumCheckResult);
                Assert.Equal(0, Send(new BootCommandsPSocCmdSetActiveApp(1)).CommandResultId);
                var status = Send(new BootCommandsPSocCmdGetAppStatus(1));
                Assert.Equal((1, 1), (status.ValidApp, status.ActiveApp));
                var meta = Send(new BootCommandsPSocCmdGetMetadata(0));
                Assert.Equal((0x0102, 0x0304, 0x0506, 0x0708090Au), (meta.BootloaderApplicationVersion, meta.BootloadableApplicationID, meta.BootloadableApplicationVersion, meta.BootloadableApplicationCustomID));
                // The expected row checksum is the two's complement of the row's byte sum, cut to
                // one byte.
                Assert.Equal((byte)-row.Sum(b => b), Send(new BootCommandsPSocCmdGetRowChecksum(0, 0)).RowChecksum);

                Assert.Equal(0, Send(new BootCommandsPSocCmdVerifyRow(0, 0, row)).CommandResultId);
                // Verifying row 0 against different data gives result 2.
                Assert.Equal(2, Send(new BootCommandsPSocCmdVerifyRow(0, 0, metadata)).CommandResultId);
                Assert.Equal(0, Send(new BootCommandsPSocCmdEraseRow(0, 0)).CommandResultId);
                // Erasing row 0 drops it from the board's record, leaving only row 255.
                Assert.Single(board.PsocRows);
                // A 256-byte buffer is sent in one ProgramRow, with no SendData before it.
                byte[] wide = Image(256, 9);
                Assert.Equal(0, Send(new BootCommandsPSocCmdProgramRow(0, 2, wide)).CommandResultId);
                Assert.Equal(0, Send(new BootCommandsPSocCmdVerifyRow(0, 2, wide)).CommandResultId);
                Assert.Equal(0, Send(new BootCommandsPSocCmdDrataraDecryptAndProgram(0, 3, wide)).CommandResultId);
                // Rows 2 and 3 are expected ahead of row 255 in PsocRows.
                Assert.Equal(new[] { "0 2 ", "0 3 " }.Select(row => row + Convert.ToHexString(wide)), board.PsocRows.Take(2));
                Assert.Equal(0, Send(new BootCommandsPSocCmdSync()).CommandResultId);
                var signature = Send(new BootCommandsPSocCmdDrataraGetSignature()).Signature;
                Assert.Equal(("BOARD", "Stand-in", (ushort)2), (signature.Type, signature.Description, signature.Version[1]));
                // ExitBootloader gets no answer, so it is checked for None here rather than
                // through Send.
                Assert.Equal(DrataraPsocBootloadAnswerType.None, psoc.ComSendCommandAndGetAnswer(new BootCommandsPSocCmdExitBootloader()).Type);
            }
        }

        [Fact]
        public void AvrCommandsOneAtATimeThroughTheBridge()
        {
            // The LPC1343 description from the library's device list; the board runs with its
            // default options.
            LpcDevice lpc = new LpcDevices(true).FindDevice("LPC1343");
            byte[] page = Image(128, 5);
            using (var board = new Board())
            using (var isp = new NxpISP(lpc, board.Port))
            {
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.Connect().Type);
                var bridge = new IspI2cAvrBridge(isp, HexFile("avr.hex", 0, page));
                // The bridge must answer CMD_SUCCESS to Init before ExecuteCommand is used.
                Assert.Equal(IspAnswerType.CMD_SUCCESS, bridge.Init().Type);
                T Execute<T>(T command) where T : BootCommandsAvr
                {
                    Assert.Equal(IspAnswerType.CMD_SUCCESS, bridge.ExecuteCommand(command).Type);
                    return command;
                }

                var version = Execute(new BootCmdReadVersion());
                Assert.Equal((0x0103, 0xD8, 0x70), (version.BootloaderVersion, version.FuseBootEnd, version.FuseAppEnd));
                Assert.Equal((0x8000u, 0x1E950Fu, 128), (version.PartSize, version.DeviceId, version.PageSize));
                Assert.Equal("AVR-000001", System.Text.Encoding.ASCII.GetString(version.SerialNum));

                Execute(new BootCmdWriteFlash(0x180, page));
                Assert.Equal(page, board.AvrFlash.Skip(0x180).Take(128));
                // With a null buffer the checksum covers the page at 0x180, which must equal the
                // byte sum of page.
                Assert.Equal(page.Sum(b => b), Execute(new BootCmdCalculateChecksum(0x180, null)).Checksum);
                Execute(new BootCmdEraseFlash(0x180, 128));
                Assert.All(board.AvrFlash, b => Assert.Equal(0xFF, b));
                // After the erase, the same checksum is 128 bytes of 0xFF, which is 32640.
                Assert.Equal(128 * 0xFF, Execute(new BootCmdCalculateChecksum(0x180, null)).Checksum);
                Execute(new BootCmdReset());
                // A write frame for 256 data bytes is 265 bytes long, so the frame adds 9 bytes to
                // the data.
                Assert.Equal(256 + 9, new BootCmdWriteFlash(0, new byte[256]).GetTxRawBuff().Length);
            }
        }
    }
}
