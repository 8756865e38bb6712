/*
 * Drives LpcFlashISP end to end against a Board that stands in for a chip on a serial port.
 * InitIsp is called with device names and catalogues, then StartProgramming, StartVerifying,
 * StartReading and the 17 path run in the background and report through progress callbacks until
 * WaitForEnd returns the final state. Board.LpcFlash gives the flash contents, so writes, erases
 * and untouched regions can be checked. InitIsp comes before every start, and DeinitIsp is called
 * before initialising again. ImageOf builds the expected image, vector checksum included, to
 * compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dratara.CyacdFiles;
using Dratara.IntelHex;
using Dratara.LPCMem;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// The LPC jobs of LpcFlashISP as a caller runs them, each on its own board stand-in.
    /// </summary>
    public class LpcFlashIspTests : JobTests
    {
        [Fact]
        public void InitIspResults()
        {
            // A catalogue holding only LPC9999 lets the same name fail with the built-in set and
            // succeed with this file.
            var xml = TempFile("devices.xml");
            var defs = new LpcDevices();
            defs.Devices.Add(new LpcDevice("LPC9999", 0x8000, 8, new List<uint> { 0x3D00002B }, new LpcDeviceProgrammingType(true)));
            defs.Save(xml.FullName);

            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                Assert.Equal(LpcFlashISPInitResult.UnknownDeviceName, isp.InitIsp("LPC9999", board.Port));
                // With the XML file passed, LPC9999 is loaded from it; 9600 fills the baud
                // argument that comes before the catalogue.
                Assert.Equal(LpcFlashISPInitResult.Ok, isp.InitIsp("LPC9999", board.Port, 9600, xml));
                // Each successful InitIsp is followed by DeinitIsp before the next one uses the
                // port.
                isp.DeinitIsp();
                Assert.Equal(LpcFlashISPInitResult.Ok, isp.InitIsp("LPC1343", board.Port));
                isp.DeinitIsp();
                // A path with no serial device behind it cannot be opened as a port.
                Assert.Equal(LpcFlashISPInitResult.ComIsUnavailable, isp.InitIsp("LPC1343", TempFile("no-tty").FullName));
                // The port is valid here, so only the missing catalogue file makes this fail.
                Assert.Equal(LpcFlashISPInitResult.DeviceDefinitionsNotFound, isp.InitIsp("LPC1343", board.Port, 9600, TempFile("none.xml")));
            }
        }

        /// <summary>
        /// The host reads a byte at a time, as slowly as a real line, so the jobs that read run on
        /// small parts.
        /// </summary>
        [Fact]
        public void ProgramVerifyAndReadAnLpc()
        {
            FileInfo hex = HexFile("app.hex", 0, Image(0x234, 1));
            // The board's part ID and flash size are set to match LPC1110, so programming passes
            // the ID check.
            using (var board = new Board("--part", "0A07102B", "--flash", "1000"))
            using (var isp = new LpcFlashISP())
            {
                Assert.Equal(LpcFlashISPInitResult.Ok, isp.InitIsp("LPC1110", board.Port));

                isp.StartProgramming(hex, Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                // ImageOf lays the file out with its vector checksum, and the written flash must
                // equal it.
                byte[] image = ImageOf(hex, "LPC1110");
                byte[] flash = board.LpcFlash;
                Assert.Equal(image, flash.Take(image.Length));
                // Flash past the image stays erased at 0xFF.
                Assert.All(flash.Skip(image.Length), b => Assert.Equal(0xFF, b));
                Assert.Equal(0u, FileFormatTests.VectorSum(flash, 0));

                isp.StartVerifying(hex, Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                // A different fill of the same length must end in VerifyingError, not Done.
                isp.StartVerifying(HexFile("other.hex", 0, Image(0x234, 2)), Progress);
                Assert.Equal(LpcFlashISPState.VerifyingError, WaitForEnd());

                isp.StartReading(Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                var saved = TempFile("read.hex");
                Assert.True(isp.SaveHexFile(saved));
                var read = new iHexFile(saved);
                // The saved read starts at 0 and matches flash for as many bytes as it holds.
                Assert.Equal(0u, read.fileDataStart);
                Assert.Equal(flash.Take((int)read.fileDataSize), read.fileData);

                // A start with nothing to do fails; it does not run the reading again.
                var failed = new ManualResetEventSlim();
                isp.StartProgramming(null, null, (p, s, state) =>
                {
                    if (state == LpcFlashISPState.Error)
                    {
                        failed.Set();
                    }
                });
                // Waiting is capped at 10 seconds, so a missing Error report fails the test
                // instead of hanging it.
                Assert.True(failed.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void WithoutEraseAllOnlyTheImageSectorsAreErased()
        {
            using (var board = new Board("--part", "042D502B", "--flash", "4000"))
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1112/101", board.Port);
                isp.StartProgramming(HexFile("boot.hex", 0, Image(0x100, 3)), Progress);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());
                // This is the flash after the first run, kept to show later that the sectors below
                // 0x2000 survive.
                byte[] before = board.LpcFlash;

                FileInfo app = HexFile("app.hex", 0x2000, Image(0x300, 4));
                // The trailing true and false run this job without erasing all of flash, so only
                // bytes from 0x2000 to 0x2300 may change.
                isp.StartProgramming(app, Progress, true, false);
                Assert.Equal(LpcFlashISPState.Done, WaitForEnd());

                byte[] flash = board.LpcFlash;
                Assert.Equal(before.Take(0x2000), flash.Take(0x2000));
                Assert.Equal(ImageOf(app, "LPC1112/101").Skip(0x2000), flash.Skip(0x2000).Take(0x300));
                // The vector table lies at the start of the image, so the checksum is checked at
                // 0x2000 rather than 0.
                Assert.Equal(0u, FileFormatTests.VectorSum(flash, 0x2000));
            }
        }

        [Fact]
        public void AWrongPartIsRefused()
        {
            // The board's part ID does not match LPC1343, so the run stops in the wrong-device
            // state.
            using (var board = new Board("--part", "26113F37", "--flash", "80000"))
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1343", board.Port);
                isp.StartProgramming(HexFile("app.hex", 0, Image(0x100, 5)), Progress);
                Assert.Equal(LpcFlashISPState.ConnectionErrorWrongDevice, WaitForEnd());
            }
        }

        [Fact]
        public void AnImageLargerThanTheChipIsRefused()
        {
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1769", board.Port);
                // An image of 0x8001 bytes is refused in the wrong-device state, and flash stays
                // all 0xFF, so no byte is written.
                isp.StartProgramming(HexFile("big.hex", 0, Image(0x8001, 6)), Progress, false);
                Assert.Equal(LpcFlashISPState.ConnectionErrorWrongDevice, WaitForEnd());
                Assert.All(board.LpcFlash, b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void AConnectThatThrowsEndsInConnectionError()
        {
            var cyacd = TempFile("psoc.cyacd");
            // A one-row Cyacd file gives the PSoC path real input, so any failure comes from
            // connecting.
            var psoc = new CyacdFile(new CyacdHeader(0x04C81193, 0x11, "BOARD_v1.2"));
            psoc.AddRecord(new CyacdRecord(0, 1, Image(128, 9)));
            psoc.save(cyacd);
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                // Initialised for the 17 path, the ID check has no device definition to read.
                isp.InitIsp("PSoCBridge17", board.Port);
                isp.StartProgramming(null, cyacd, Progress);
                Assert.Equal(LpcFlashISPState.ConnectionError, WaitForEnd());

                // On a lost port the 17 connect throws.
                board.Unplug();
                // StartProgramming17 runs the 17 path directly, now against the unplugged board.
                isp.StartProgramming17(cyacd, Progress);
                Assert.Equal(LpcFlashISPState.ConnectionError, WaitForEnd());
            }
        }

        [Fact]
        public void StopEndsARun()
        {
            var programming = new ManualResetEventSlim();
            using (var board = new Board())
            using (var isp = new LpcFlashISP())
            {
                isp.InitIsp("LPC1343", board.Port);
                // An image of 0x4000 bytes keeps programming busy long enough to stop it partway.
                FileInfo hex = HexFile("app.hex", 0, Image(0x4000, 7));
                isp.StartProgramming(hex, (p, s, state) =>
                {
                    Progress(p, s, state);
                    if (state == LpcFlashISPState.Programming)
                    {
                        programming.Set();
                    }
                });
                // Stop is called only after a Programming report, so it arrives in the middle of
                // writing.
                Assert.True(programming.Wait(TimeSpan.FromSeconds(60)));
                isp.Stop();
                int reports;
                lock (_states)
                {
                    // _states is read under its lock, and after Stop its last entry must be Idle.
                    Assert.Equal(LpcFlashISPState.Idle, _states.Last());
                    reports = _states.Count;
                }
                // The 1.5 s wait shows that no further report arrives after Stop.
                Thread.Sleep(1500);
                Assert.Equal(reports, _states.Count);
                // The flash differs from the full image, so the run did not finish.
                Assert.NotEqual(ImageOf(hex, "LPC1343").Take(0x4000), board.LpcFlash.Take(0x4000));
            }
        }
    }
}
