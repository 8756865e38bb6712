using System;
using System.Collections.Generic;
using System.Linq;
using Dratara.LPCMem;
using Dratara.NxpIsp;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// Talking to an LPC directly through NxpISP, on the board stand-in.
    /// </summary>
    public class NxpIspTests
    {
        /// <summary>
        /// The built-in LPC1343 entry matches the part the default Board reports.
        /// </summary>
        private static readonly LpcDevice Lpc1343 = new LpcDevices(true).FindDevice("LPC1343");

        [Fact]
        public void EraseWriteReadVerifyOnAnLpc()
        {
            using (var board = new Board())
            using (var isp = new NxpISP(Lpc1343, board.Port))
            {
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.Connect(Lpc1343.Ids).Type);
                // Only the start of the full ID text is checked.
                Assert.StartsWith("0x3D00002B_1.7_", isp.GetFullId().Data);
                Assert.Equal("Device blank", isp.BlankCheck().Data);

                byte[] block = Enumerable.Range(0, 512).Select(i => (byte)(i * 3)).ToArray();
                // Sector 1 is erased first; with this device's 0x1000-byte sectors it starts at
                // 0x1000, where the block is then written.
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.EraseSector(1).Type);
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.WriteData(1, 0x1000, block).Type);
                // A 100-byte write is not accepted, unlike the 512-byte block.
                Assert.NotEqual(IspAnswerType.CMD_SUCCESS, isp.WriteData(1, 0x1200, new byte[100]).Type);
                Assert.Equal(block, isp.ReadData(0x1000, 512));
                // The board's own flash confirms the write, separately from ReadData.
                Assert.Equal(block, board.LpcFlash.Skip(0x1000).Take(512));
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.VerifyData(0x1000, block).Type);
                block[100] ^= 0xFF;
                // With one byte flipped, verify answers COMPARE_ERROR and text starting with
                // Verify Error.
                IspAnswer mismatch = isp.VerifyData(0x1000, block);
                Assert.Equal(IspAnswerType.COMPARE_ERROR, mismatch.Type);
                Assert.StartsWith("Verify Error", mismatch.Data);

                // Sector 1 still holds data, so the chip is not blank until EraseAll.
                Assert.Equal(IspAnswerType.DEVICE_NOT_BLANK, isp.BlankCheck().Type);
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.EraseAll().Type);
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.BlankCheck().Type);
                Assert.Equal(IspAnswerType.CMD_SUCCESS, isp.Disconnect().Type);
                Assert.False(isp.Connected);
            }
        }

        [Fact]
        public void ConnectRefusesAPartNotInTheList()
        {
            using (var board = new Board())
            using (var isp = new NxpISP(Lpc1343, board.Port))
            {
                // The list lacks the board's own ID, so Connect answers WRONG_DEVICE_ID and leaves
                // the connection closed.
                Assert.Equal(IspAnswerType.WRONG_DEVICE_ID, isp.Connect(new List<uint> { 0x26113F37 }).Type);
                Assert.False(isp.Connected);
            }
        }
    }
}
