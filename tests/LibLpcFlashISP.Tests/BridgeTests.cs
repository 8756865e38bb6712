/*
 * Runs whole LpcFlashISP jobs against a fresh Board per test and checks the PSoC rows and the AVR
 * and LPC flash that the board recorded. Progress and WaitForEnd come from JobTests: the test
 * starts a job, blocks until its final state and asserts it. Input files are built on the fly,
 * with each row's or image's bytes derived from a seed, so the expected contents can be rebuilt
 * the same way.
 */
using System;
using System.IO;
using System.Linq;
using Dratara.CyacdFiles;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// A PSoC and an AVR programmed through the LPC's I2C bridge, and the LPC1317 ("17") paths,
    /// each on its own board stand-in.
    /// </summary>
    public class BridgeTests : JobTests
    {
        private static readonly ushort[] RowNumbers = { 10, 11, 12 };

        /// <summary>
        /// Each row's data is Image(128, row), seeded by the row number, so Rows can rebuild the
        /// expected strings without reading the file back.
        /// </summary>
        private FileInfo Cyacd(params ushort[] rows)
        {
            var file = new CyacdFile(new CyacdHeader(0x04C81193, 0x11, "BOARD_v1.0"));
            foreach (ushort row in rows)
            {
                file.AddRecord(new CyacdRecord(0, row, Image(128, row)));
            }
            FileInfo info = TempFile("psoc.cyacd");
            file.save(info);
            return info;
        }

        private static string[] Rows(params ushort[] rows)
        {
            return rows.Select(r => $"0 {r} {Convert.ToHexString(Image(128, r))}").ToArray();
        }

        private static void AssertAvr(Board board, uint start, byte[] image)
        {
            byte[] flash = board.AvrFlash;
            // The image length rounded up to whole 128-byte pages: 300 bytes give 384.
            int pages = (image.Length + 127) / 128 * 128;
            Assert.Equal(image, flash.Skip((int)start).Take(image.Length));
            // Bytes after the image in its last page are expected to be 0, and everything outside
            // those pages still erased to 0xFF.
            Assert.All(flash.Skip((int)start + image.Length).Take(pages - image.Length), b => Assert.Equal(0, b));
            Assert.All(flash.Take((int)start).Concat(flash.Skip((int)start + pages)), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void PsocThroughTheBridge()
        {
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1343", board.Port);
                // With a null hex file, only the PSoC is programmed.
                isp.StartProgramming(null, Cyacd(RowNumbers), Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                Assert.Equal(Rows(RowNumbers), board.PsocRows);
            }
        }

        [Fact]
        public void PsocAndLpcInOneRun()
        {
            FileInfo hex = HexFile("app.hex", 0, Image(0x300, 9));
            // The board options set the part ID and flash size to match the LPC1110 that the job
            // is started for.
            using (var board = new Board("--part", "0A07102B", "--flash", "1000"))
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1110", board.Port);
                isp.StartProgramming(hex, Cyacd(RowNumbers), Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                Assert.Equal(Rows(RowNumbers), board.PsocRows);
                // The first 32 bytes of LPC flash are left out of the comparison.
                Assert.Equal(Image(0x300, 9).Skip(32), board.LpcFlash.Skip(32).Take(0x300 - 32));
            }
        }

        [Fact]
        public void AvrThroughTheBridgeAloneAndWithLpc()
        {
            byte[] avr = Image(300, 11);
            FileInfo avrHex = HexFile("avr.hex", 0x100, avr);
            using (var board = new Board("--part", "0A07102B", "--flash", "1000"))
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1110", board.Port);
                isp.StartProgrammingAvr(null, avrHex, Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                AssertAvr(board, 0x100, avr);
                // With no LPC image, the LPC flash stays fully erased.
                Assert.All(board.LpcFlash, b => Assert.Equal(0xFF, b));

                isp.StartProgrammingAvr(HexFile("app.hex", 0, Image(0x300, 12)), avrHex, Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                AssertAvr(board, 0x100, avr);
                Assert.Equal(Image(0x300, 12).Skip(32), board.LpcFlash.Skip(32).Take(0x300 - 32));
            }
        }

        [Fact]
        public void LpcThatRunsTheBridgeFirmware()
        {
            byte[] avr = Image(200, 13);
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                // PSoCBridge17 selects the LPC that already runs the bridge firmware, which the 17
                // methods then program through.
                Assert.Equal(LpcFlashISPInitResult.Ok, isp.InitIsp("PSoCBridge17", board.Port));
                isp.StartProgramming17(Cyacd(RowNumbers), Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                Assert.Equal(Rows(RowNumbers), board.PsocRows);

                isp.StartProgrammingAVR17(HexFile("avr.hex", 0, avr), Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                AssertAvr(board, 0, avr);
            }
        }

        [Fact]
        public void ARowThePsocRefusesEndsInAnError()
        {
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1343", board.Port);
                // Row 300 lies past row 255, the last row the PSoC reports, so the job fails after
                // row 10 has been written.
                isp.StartProgramming(null, Cyacd(10, 300), Progress);
                Assert.Equal(LpcFlashISPState.ProgrammingPSoCError, WaitForEnd());
                Assert.Equal(Rows(10), board.PsocRows);
            }
        }
    }
}
