/*
 * Round-trips each input format through its writer and reader and checks the parsed fields: Intel
 * HEX across a 64 KiB boundary and with regions added out of order, Cyacd headers and rows,
 * C-style hex text and uuencoding, and the XML device catalogue and memory layout. Files are
 * written to temporary paths and then reopened, so saving and loading are tested together. The
 * LpcMem tests and the job tests share VectorSum, which checks that the eight words of a vector
 * table add up to zero once an image has been laid out.
 */
using System;
using System.IO;
using System.Linq;
using Dratara.CHex;
using Dratara.CyacdFiles;
using Dratara.IntelHex;
using Dratara.LPCMem;
using UUCodec;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// The file formats and catalogues the serial jobs read their input from.
    /// </summary>
    public class FileFormatTests : JobTests
    {
        [Fact]
        public void IntelHexAcrossA64KiBBoundaryReadsBackTheSame()
        {
            // Bytes 1 to 64 placed from 0xFFF0 put 16 bytes below 0x10000 and 48 above it, so the
            // writer has to change segment partway through the image.
            byte[] data = Enumerable.Range(0, 64).Select(i => (byte)(i + 1)).ToArray();
            var hex = new iHexFile(0xFFF0, data);
            var file = TempFile("boundary.hex");
            hex.save(file);

            // In Intel HEX a type 04 record sets the upper 16 address bits, here 0x0001, and its
            // checksum is 0x100 minus (02+04+01) = 0xF9.
            Assert.Contains(":020000040001F9", File.ReadAllText(file.FullName));
            var back = new iHexFile(file);
            // Reading joins both segments back into one block that starts at the first address.
            Assert.Equal(0xFFF0u, back.fileDataStart);
            Assert.Equal(data, back.fileData);
        }

        [Fact]
        public void IntelHexRegionAddedBelowAnEarlierOneKeepsBoth()
        {
            byte[] high = Image(16, 1);
            byte[] low = Image(16, 2);
            var hex = new iHexFile(0x100, high);
            // Adding a region at 0, below the one at 0x100, moves the start down and keeps both
            // regions.
            hex.AddData(0, low);

            Assert.Equal(0u, hex.fileDataStart);
            // The size runs from the new start to the end of the higher region, 0x100 + 16 =
            // 0x110; the bytes in the gap are not checked.
            Assert.Equal(0x110u, hex.fileDataSize);
            Assert.Equal(low, hex.fileData.Take(16));
            Assert.Equal(high, hex.fileData.Skip(0x100));
        }

        /// <summary>
        /// The bytes 04+01+02+03+04 add up to 0x0E, so the correct checksum is 0xF2: the first case
        /// has F1 followed by an EOF record, and the second has the correct checksum but no EOF
        /// record.
        /// </summary>
        [Theory]
        [InlineData(":0400000001020304F1\r\n:00000001FF\r\n")]
        [InlineData(":0400000001020304F2\r\n")]
        public void IntelHexWithABadChecksumOrNoEofIsRefused(string text)
        {
            Assert.Throws<iHexException>(() => new iHexFile(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text))));
        }

        [Fact]
        public void CyacdTextGivesItsHeaderAndRows()
        {
            // The header holds silicon ID 1E9602AA and revision 01 before the quoted type; each
            // row is array 00, a row number, length 0004, four data bytes and a checksum.
            string text = "1E9602AA0100 \"BOARD_v1.2\"\r\n:000001000401020304F1\r\n:0000020004AABBCCDDEC\r\n";
            using (var file = new CyacdFile(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text))))
            {
                Assert.Equal(0x1E9602AAu, file.Header.SiliconID);
                Assert.Equal(1, file.Header.SiliconRev);
                Assert.Equal("BOARD_v1.2", file.Header.Type);
                Assert.Equal(new ushort[] { 1, 2 }, file.CyacdRecordList.Select(r => r.rowNumber));
                Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, file.CyacdRecordList.Last.Value.data);
                // The start is the first row number times the row length, 1 × 4 = 4, and the rows
                // follow it one after another.
                Assert.Equal(4u, file.fileDataStart);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0xAA, 0xBB, 0xCC, 0xDD }, file.fileData);
            }
        }

        [Fact]
        public void CyacdRowWithAWrongChecksumIsRefused()
        {
            // The same row with F1 was accepted above, so only the checksum byte differs.
            Assert.Throws<CyacdRecordException>(() => new CyacdRecord(":000001000401020304F2"));
        }

        [Fact]
        public void CyacdBuiltInCodeIsSavedAndReadBack()
        {
            var built = new CyacdFile(new CyacdHeader(0x04C81193, 0x11, "BOARD_v2.0"));
            built.AddRecord(new CyacdRecord(0, 5, Enumerable.Repeat((byte)0x5A, 128).ToArray()));
            built.AddRecord(new CyacdRecord(0, 6, Enumerable.Range(0, 128).Select(i => (byte)i).ToArray()));
            // Rows of 128 bytes starting at row 5 give a start of 5 × 128 = 640.
            Assert.Equal(5u * 128, built.fileDataStart);
            Assert.Equal(built.CyacdRecordList.SelectMany(r => r.data), built.fileData);
            var file = TempFile("built.cyacd");
            built.save(file);

            using (var back = new CyacdFile(file))
            {
                Assert.Equal("BOARD_v2.0", back.Header.Type);
                // Rows are compared by their text form rather than field by field.
                Assert.Equal(built.CyacdRecordList.Select(r => r.ToString()), back.CyacdRecordList.Select(r => r.ToString()));
            }
        }

        [Fact]
        public void CHexAndUuencodeGiveBackWhatWentIn()
        {
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();

            Assert.Equal(data, CHexString.tobyte(CHexString.toCHex(data)));
            // Parsing accepts a comma followed by a tab between items.
            Assert.Equal(new byte[] { 0x01, 0x2B }, CHexString.tobyte("0x01,\t0x2B"));
            Assert.Equal(data, CSUUCodec.uuDecodeBlock(CSUUCodec.uuEncodeBlock(data)));
        }

        [Fact]
        public void DeviceDefinitionsFromXmlChangeAndAddDevices()
        {
            // An empty catalogue gets two entries: a changed LPC1343 with ID 0x12345678 and 16 KiB
            // in 4 sectors, and an LPC9999 that the built-in set does not have.
            var defs = new LpcDevices();
            var programming = new LpcDeviceProgrammingType(true);
            defs.Devices.Add(new LpcDevice("LPC1343", 0x4000, 4, new System.Collections.Generic.List<uint> { 0x12345678 }, programming));
            defs.Devices.Add(new LpcDevice("LPC9999", 0x2000, 2, new System.Collections.Generic.List<uint> { 0x0BADCAFE }, programming));
            var xml = TempFile("devices.xml");
            defs.Save(xml.FullName);

            var devices = new LpcDevices(true);
            int before = devices.Devices.Count;
            devices.UpdateDefs(xml.FullName);

            // Only LPC9999 is new; LPC1343 takes its size and ID list from the file, so
            // 0x3D00002B, the ID the LPC1343 board gives in NxpIspTests, now finds no device.
            Assert.Equal(before + 1, devices.Devices.Count);
            Assert.Equal(0x4000u, devices.FindDevice("LPC1343").FlashSize);
            Assert.Equal("LPC1343", devices.FindDevice(0x12345678).Name);
            Assert.Null(devices.FindDevice(0x3D00002B));
            // LPC9999 keeps the data buffer address of a default LpcDeviceProgrammingType(true).
            Assert.Equal(0x10000400u, devices.FindDevice("LPC9999").ProgrammingType.DataBuffAddress);
        }

        [Fact]
        public void MemoryLayoutFromXmlTakesAnImage()
        {
            var xml = TempFile("memory.xml");
            // The built-in LPC1343 layout is saved so that the next constructor reads it back from
            // XML.
            new LpcMem(new LpcDevices(true).FindDevice("LPC1343")).Save(xml.FullName);
            byte[] image = Enumerable.Range(0, 64).Select(i => (byte)(i + 1)).ToArray();

            var mem = new LpcMem(new iHexFile(0, image), xml.FullName);

            // A size of 0x8000 with 0x7FFF in sector 7 means eight sectors of 0x1000.
            Assert.Equal(0x8000u, mem.LpcFlashSize);
            Assert.Equal(7, mem.Address2sector(0x7FFF));
            byte[] data = mem.GetMemData();
            // Past the first 32 bytes the image is unchanged; the eight vector words are adjusted
            // so that they sum to zero.
            Assert.Equal(image.Skip(32), data.Skip(32));
            Assert.Equal(0u, VectorSum(data, 0));
        }

        [Fact]
        public void VectorChecksumCoversAnImageThatStartsLater()
        {
            var device = new LpcDevices(true).FindDevice("LPC1343");
            byte[] image = Enumerable.Range(0, 64).Select(i => (byte)(i + 1)).ToArray();

            // The image sits at 0x2000 and the returned data is indexed by address, so the vector
            // table is checked at that offset.
            byte[] data = new LpcMem(new iHexFile(0x2000, image), device).GetMemData();

            Assert.Equal(0u, VectorSum(data, 0x2000));
        }

        /// <summary>
        /// Sum of the eight little-endian vector words from start.
        /// </summary>
        internal static uint VectorSum(byte[] data, int start)
        {
            // The additions wrap in unchecked uint arithmetic, so a valid table sums to zero
            // modulo 2^32.
            uint sum = 0;
            for (int i = 0; i < 8; i++)
            {
                sum += BitConverter.ToUInt32(data, start + i * 4);
            }
            return sum;
        }
    }
}
