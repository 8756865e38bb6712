/*
 * Builds a flash memory image for LPC microcontrollers and cuts it into sector-aligned chunks.
 * LpcDevices holds a table of device definitions, which DefaultInit fills or UpdateDefs merges
 * from an XML file by name, and which can be searched by name or by a device ID. An LpcMem gets
 * its sector layout either from an XML memory description or from a device through InitDeviceMem.
 * LpcMemAddData then loads an Intel HEX image into a whole-flash byte array pre-filled with 0xFF,
 * writes the vector checksum, and copies every sector it touches into that sector's LpcMemSector.
 * GetMemChunks later slices those sector copies into LpcMemChunk pieces, while GetMemData and
 * UpdateMemData read and write the whole-flash array directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Dratara.XML;
using Dratara.IntelHex;
using System.Reflection;

namespace Dratara.LPCMem
{
    //-----------------------------------------------------------------
    // LpcDevices - Settings for different LPC device types
    //
    //-----------------------------------------------------------------
    [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    public class LpcDevices : XmlSerializable<LpcDevices>
    {
        /****************************************************************
         * Properties
         ***************************************************************/
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlArray("LpcDevices")]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlArrayItem("Device")]
        public List<LpcDevice> Devices { get; set; }

        /****************************************************************
         * Constructor
         ***************************************************************/
        public LpcDevices()
        {
            // Devices starts as an empty list, so FindDevice and UpdateDefs work on a fresh
            // instance without a null check; only DefaultInit or UpdateDefs add entries.
            this.Devices = new List<LpcDevice>();
        }
        //--------------------------------------------------------
        // Construct and run DefaultInit() if the defaultInit
        // flag is set.
        //--------------------------------------------------------

        public LpcDevices(bool defaultInit)
            : this()
        {
            // With the flag false, the instance keeps the empty list from the parameterless
            // constructor.
            if (defaultInit)
            {
                this.DefaultInit();
            }
        }
        /****************************************************************
         * UpdateDefs
         * Update Devices from file
         * - Add new entries
         * - Update existing entries
         ***************************************************************/
        public bool UpdateDefs(string fileName)
        {
            // The file is loaded before Devices is touched, so if loading throws, the current list
            // stays exactly as it was.
            LpcDevices tmpDevices = LpcDevices.FromFile(fileName);
            try
            {
                // Devices has a public setter and can be null; in that case the loaded list is
                // taken over by reference, not copied entry by entry.
                if (this.Devices == null)
                {
                    this.Devices = tmpDevices.Devices;
                }
                else
                {
                    // Merges by Name. For example, if the table holds "LPC1768" and "LPC1769" and
                    // the file holds "LPC1769" and "LPC1778", the file's LPC1769 replaces the
                    // existing one in place and LPC1778 is appended at the end.
                    for (int tmpInd = 0; tmpInd < tmpDevices.Devices.Count; tmpInd++)
                    {
                        LpcDevice tmpDevice = tmpDevices.Devices[tmpInd];
                        int entryFound = -1;
                        // FindIndex returns the first entry with an equal name. If the file lists
                        // one name twice, the first copy is appended and the second then replaces
                        // it, so the last copy in the file wins.
                        if ((entryFound = this.Devices.FindIndex(dev => dev.Name == tmpDevice.Name)) != -1)
                        {
                            //Replace
                            this.Devices[entryFound] = tmpDevice;
                        }
                        else
                        {
                            //Append
                            this.Devices.Add(tmpDevice);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            // Returns true on every normal exit; a failure reaches the caller only as an
            // exception.
            return (true);
        }
        /****************************************************************
         * FindDevice
         ***************************************************************/
        public LpcDevice FindDevice(string Name)
        {
            // String == is an exact, case-sensitive match; List.Find returns the first match in
            // list order, or null when no name matches.
            return (this.Devices.Find(dev => dev.Name == Name));
        }
        public LpcDevice FindDevice(uint deviceId)
        {
            // Returns the first device in list order whose Ids list holds the value, so order
            // matters when IDs are shared. For example, 0x2540102B is listed for LPC1114/301,
            // LPC1114/302 and LPC11D14/302, and this lookup returns LPC1114/301 because it is
            // added first.
            return (this.Devices.Find(dev => dev.Ids.Contains(deviceId)));
        }

        /****************************************************************
         * DefaultInit
         ***************************************************************/
        private void DefaultInit()
        {
            // Each entry gives a name, a flash size, a sector count, an ID list and a
            // programming-type record. The sizes fit the layout InitDeviceMem builds: for example,
            // 0x1000 with 1 sector is a single 4096-byte sector.
            this.Devices.Add(
            new LpcDevice("LPC1110", 0x1000, 1, new List<uint>() { 0x0A07102B, 0x1A07102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/002", 0x2000, 2, new List<uint>() { 0x0A16D02B, 0x1A16D02B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/101", 0x2000, 2, new List<uint>() { 0x041E502B, 0x2516D02B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/102", 0x2000, 2, new List<uint>() { 0x2516D02B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/103", 0x2000, 2, new List<uint>() { 0x00010013 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/201", 0x2000, 2, new List<uint>() { 0x0416502B, 0x2516902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/202", 0x2000, 2, new List<uint>() { 0x2516902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1111/203", 0x2000, 2, new List<uint>() { 0x00010012 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            // 0x4000 with 4 sectors is 4 × 0x1000, all within the 4096-byte part of
            // InitDeviceMem's layout.
            this.Devices.Add(
            new LpcDevice("LPC1112/101", 0x4000, 4, new List<uint>() { 0x042D502B, 0x2524D02B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1112/102", 0x4000, 4, new List<uint>() { 0x0A24902B, 0x1A24902B, 0x2524D02B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1112/103", 0x4000, 4, new List<uint>() { 0x00020023 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1112/201", 0x4000, 4, new List<uint>() { 0x0425502B, 0x2524902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1112/202", 0x4000, 4, new List<uint>() { 0x2524902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1112/203", 0x4000, 4, new List<uint>() { 0x00020022 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/201", 0x6000, 6, new List<uint>() { 0x0434502B, 0x2532902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/202", 0x6000, 6, new List<uint>() { 0x2532902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/203", 0x6000, 6, new List<uint>() { 0x00030032 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/301", 0x6000, 6, new List<uint>() { 0x0434102B, 0x2532102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/302", 0x6000, 6, new List<uint>() { 0x2532102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1113/303", 0x6000, 6, new List<uint>() { 0x00030030 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/102", 0x8000, 8, new List<uint>() { 0x0A40902B, 0x1A40902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/201", 0x8000, 8, new List<uint>() { 0x0444502B, 0x2540902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/202", 0x8000, 8, new List<uint>() { 0x2540902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/301", 0x8000, 8, new List<uint>() { 0x0444102B, 0x2540102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/302", 0x8000, 8, new List<uint>() { 0x2540102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/203", 0x8000, 8, new List<uint>() { 0x00040042 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC11D14/302", 0x8000, 8, new List<uint>() { 0x2540102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/303", 0x8000, 8, new List<uint>() { 0x00040040 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            // 0xC000 with 12 sectors is 12 × 0x1000; every entry with 16 or fewer sectors uses
            // only 4096-byte sectors.
            this.Devices.Add(
            new LpcDevice("LPC1114/323", 0xC000, 12, new List<uint>() { 0x00040060 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1114/333", 0xE000, 14, new List<uint>() { 0x00040070 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1115/303", 0x10000, 16, new List<uint>() { 0x00050080 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC11C12/301", 0x4000, 4, new List<uint>() { 0x1421102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC11C14/301", 0x8000, 8, new List<uint>() { 0x1440102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC11C22/301", 0x4000, 4, new List<uint>() { 0x1431102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC11C24/301", 0x8000, 8, new List<uint>() { 0x1430102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            // LPC13xx:

            this.Devices.Add(
            new LpcDevice("LPC1311", 0x2000, 2, new List<uint>() { 0x2C42502B, 0x1816902B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1313", 0x8000, 8, new List<uint>() { 0x2C40102B, 0x1830102B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1342", 0x4000, 4, new List<uint>() { 0x3D01402B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1343", 0x8000, 8, new List<uint>() { 0x3D00002B },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1345", 0x8000, 8, new List<uint>() { 0x28010541 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1346", 0xC000, 12, new List<uint>() { 0x08018542 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1347", 0x10000, 16, new List<uint>() { 0x08020543 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1315", 0x8000, 8, new List<uint>() { 0x3A010523 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1316", 0xC000, 12, new List<uint>() { 0x1A018524 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1317", 0x10000, 16, new List<uint>() { 0x1A020525 },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            // The two _AUTO entries have empty ID lists, so FindDevice(uint) never returns them;
            // they can only be found by name.
            this.Devices.Add(
            new LpcDevice("LPC11xx_AUTO", 0x10000, 16, new List<uint>() { },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC13xx_AUTO", 0x10000, 16, new List<uint>() { },
            new LpcDeviceProgrammingType("LPC11xx/LPC13xx", 0x10000400, 0x10000300, 0x40048000, 0x2, 0x0)));

            // LPC17xx entries use a different programming-type record. 0x80000 with 30 sectors
            // equals 16 × 0x1000 + 14 × 0x8000, the span InitDeviceMem gives 30 sectors.
            this.Devices.Add(
            new LpcDevice("LPC1769", 0x80000, 30, new List<uint>() { 0x26113F37 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1768", 0x80000, 30, new List<uint>() { 0x26013F37 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1767", 0x80000, 30, new List<uint>() { 0x26012837 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            // 0x40000 with 22 sectors equals 16 × 0x1000 + 6 × 0x8000.
            this.Devices.Add(
            new LpcDevice("LPC1766", 0x40000, 22, new List<uint>() { 0x26013F33 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1765", 0x40000, 22, new List<uint>() { 0x26013733 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            // 0x20000 with 18 sectors equals 16 × 0x1000 + 2 × 0x8000.
            this.Devices.Add(
            new LpcDevice("LPC1764", 0x20000, 18, new List<uint>() { 0x26011922 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1759", 0x80000, 30, new List<uint>() { 0x25113737 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1758", 0x80000, 30, new List<uint>() { 0x25013F37 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1756", 0x40000, 22, new List<uint>() { 0x25011723 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1754", 0x20000, 18, new List<uint>() { 0x25011722 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            this.Devices.Add(
            new LpcDevice("LPC1752", 0x10000, 16, new List<uint>() { 0x25001121 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));

            // 0x08000 with 8 sectors is 8 × 0x1000.
            this.Devices.Add(
            new LpcDevice("LPC1751", 0x08000, 8, new List<uint>() { 0x25001118, 0x25001110 },
            new LpcDeviceProgrammingType("LPC175x/LPC176x", 0x10000400, 0x10000300, 0x400FC040, 0x1, 0x0)));
        }
    }

    //-----------------------------------------------------------------
    // LpcMemSector Class - Represents a flash sector
    //
    //-----------------------------------------------------------------
    [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    public class LpcMemSector
    {
        /****************************************************************
         * Properties
         ***************************************************************/
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlAttribute(AttributeName = "id")]
        public uint sectorNum { get; set; }
        /// <summary>
        /// The numeric start and size are left out of the XML; they are written and read through
        /// the hex-string properties below.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public uint sectorStart { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public uint sectorSize { get; set; }

        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlAttribute(AttributeName = "start")]
        public string sectorStartHexStr
        {
            // Always "0x" followed by eight uppercase hex digits; for example, 4096 becomes
            // "0x00001000".
            get { return ("0x" + this.sectorStart.ToString("X8")); }
            // Convert.ToUInt32 with base 16 accepts an optional 0x prefix. It throws
            // FormatException on non-hex text and OverflowException above 0xFFFFFFFF, and a null
            // value fails at Trim.
            set { this.sectorStart = Convert.ToUInt32(value.Trim(), 16); }
        }
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlAttribute(AttributeName = "size")]
        public string sectorSizeHexStr
        {
            get { return ("0x" + this.sectorSize.ToString("X8")); }
            set { this.sectorSize = Convert.ToUInt32(value.Trim(), 16); }
        }

        /// <summary>
        /// Stays null until LpcMemAddData copies in a sector that overlaps the HEX data.
        /// GetMemChunks treats null as a fully erased (0xFF) sector.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public byte[] sectorData { get; set; }

        /****************************************************************
         * Constructor(s)
         ***************************************************************/
        public LpcMemSector() { }

        public LpcMemSector(string idHexStr, string startHexStr, string sizeHexStr)
        {
            this.sectorData = null;
            // The id is read as decimal, while start and size go through the hex setters; for
            // example, "10", "0x0000A000", "0x1000" gives sector 10 at 0xA000 with 4096 bytes.
            this.sectorNum = uint.Parse(idHexStr);  //Dez
            this.sectorStartHexStr = startHexStr;
            this.sectorSizeHexStr = sizeHexStr;
        }

        public LpcMemSector(uint id, uint start, uint size)
        {
            this.sectorData = null;
            this.sectorNum = id;
            this.sectorStart = start;
            this.sectorSize = size;
        }
        /****************************************************************
         * ClearSectorData
         ***************************************************************/
        public void ClearSectorData()
        {
            // After this call, GetMemChunks reports the sector as all 0xFF. The whole-flash array
            // in LpcMem is not changed.
            this.sectorData = null;
        }
    }

    //-----------------------------------------------------------------
    // LpcMemChunk Class
    //
    //-----------------------------------------------------------------
    public class LpcMemChunk
    {
        /// <summary>
        /// The sectorNum of the sector the chunk was cut from.
        /// </summary>
        public uint Sector;
        /// <summary>
        /// True only for the chunk at offset 0 of its sector. When GetMemChunks skips empty chunks,
        /// a sector's first returned chunk may carry false.
        /// </summary>
        public bool SectorBegin;
        /// <summary>
        /// Absolute flash address of Data[0], computed as sector start plus chunk index × chunk
        /// size.
        /// </summary>
        public uint Address;
        public byte[] Data;

        //--------------------------------------------------------
        // LpcChunk
        //
        //--------------------------------------------------------
        public LpcMemChunk()
        {
            // Data is null after the parameterless constructor; UpdateMemData returns false for
            // such a chunk.
            this.Data = null;
        }
        public LpcMemChunk(uint sector, bool sectorBegin, uint address, byte[] data)
            : this()
        {
            this.Sector = sector;
            this.SectorBegin = sectorBegin;
            this.Address = address;
            this.Data = data;
        }
    }
    //-----------------------------------------------------------------
    // LpcMemException Class
    //
    //-----------------------------------------------------------------
    [Serializable]
    public class LpcMemException : Exception
    {
        /****************************************************************
         * Constructor(s)
         ***************************************************************/
        public LpcMemException() { }
        /// <summary>
        /// LpcMemAddData throws this when the HEX data reaches past the flash size.
        /// </summary>
        public LpcMemException(string message) : base(message) { }
        public LpcMemException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor, needed so a [Serializable] exception can be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected LpcMemException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    //-----------------------------------------------------------------
    // LpcMem Class
    //
    //-----------------------------------------------------------------
    [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
    public class LpcMem : XmlSerializable<LpcMem>
    {
        /// <summary>
        /// Whole-flash image indexed by absolute address, with length equal to LpcFlashSize.
        /// InitDeviceMem allocates it zero-filled and LpcMemAddData reallocates it filled with
        /// 0xFF.
        /// </summary>
        private byte[] _internalData;

        /****************************************************************
         * Properties
         ***************************************************************/
        [System.Xml.Serialization.XmlAttribute("type")]
        public string LpcType;
        /// <summary>
        /// Set only by the constructors that take or look up a device; it stays null when the
        /// layout comes from an XML file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public LpcDevice Device { get; private set; }
        [System.Xml.Serialization.XmlIgnore]
        public uint LpcFlashSize { get; private set; }
        [System.Xml.Serialization.XmlIgnore]
        public List<uint> LpcDeviceIds { get; private set; }
        /// <summary>
        /// Start of the loaded program: 0 after InitDeviceMem, and fileDataStart after
        /// LpcMemAddData.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public uint LpcProgramStart { get; private set; }
        /// <summary>
        /// Last byte GetMemData returns: FlashSize - 1 after InitDeviceMem, and the last HEX data
        /// address after LpcMemAddData.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public uint LpcProgramEnd { get; private set; }

        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlAttribute("flash_size")]
        public string lpcFlashSizeHexStr
        {
            // Serialized as the flash_size attribute; the setter follows the same parsing rules as
            // the sector hex strings.
            get { return ("0x" + this.LpcFlashSize.ToString("X8")); }
            set { this.LpcFlashSize = Convert.ToUInt32(value.Trim(), 16); }
        }
        //-------------------------------------------------------
        // DeviceIds
        //---------------------------------------------------------
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlElement("DeviceIds")]
        public string DeviceIdsListStr
        {
            get
            {
                StringBuilder strBuilder = new StringBuilder();
                // Throws if LpcDeviceIds is null; every constructor shown sets it before this
                // getter can run.
                foreach (uint uiVar in this.LpcDeviceIds)
                {
                    // Each ID is followed by a semicolon, including the last one; for example, two
                    // IDs give "0x0A07102B;0x1A07102B;".
                    strBuilder.AppendFormat("0x{0:X8};", uiVar);
                }
                return (strBuilder.ToString());
            }
            set
            {
                // Splitting on ';' leaves an empty last piece after a trailing semicolon; the
                // empty-string check below drops it.
                List<string> strStringList = new List<string>(value.Split(new char[] { ';' }));
                List<uint> Ids = new List<uint>();
                foreach (string iDvalue in strStringList)
                {
                    string id = iDvalue.Trim();
                    // Only pieces that start with 0x or 0X and are at most 10 characters long
                    // (prefix plus eight digits) are kept; others, such as "12345" or
                    // "0x123456789", are dropped without an error. A kept piece with non-hex
                    // digits still makes Convert throw.
                    if (id != "")
                        if (id.StartsWith("0x") || id.StartsWith("0X"))
                            if (id.Length <= 10)
                                Ids.Add(Convert.ToUInt32(id, 16));
                }
                // The parsed list replaces the old one; it is not merged with it.
                this.LpcDeviceIds = Ids;
            }
        }
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlArray("MemSectors")]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false)]
        [System.Xml.Serialization.XmlArrayItem("Sector")]
        public List<LpcMemSector> SectorList { get; set; }
        /****************************************************************
         * Constructor(s)
         ***************************************************************/
        public LpcMem()
        {
            // No flash array is allocated here; _internalData stays null until InitDeviceMem or
            // LpcMemAddData runs.
            this.Device = null;
            this.SectorList = new List<LpcMemSector>();
            this.LpcDeviceIds = new List<uint>();
            this.LpcFlashSize = 0;
            this.LpcProgramStart = 0;
            this.LpcType = "";
        }
        public LpcMem(string XMLFileName = "memory.xml")
            : this()
        {
            // Reads a whole LpcMem from the XML file and copies only its layout fields over;
            // Device stays null.
            LpcMem tmpLpcMem = LpcMem.FromFile(XMLFileName);

            // New lists are built from the loaded ones, but the LpcMemSector objects inside them
            // are the same instances.
            this.SectorList = new List<LpcMemSector>(tmpLpcMem.SectorList);
            this.LpcDeviceIds = new List<uint>(tmpLpcMem.LpcDeviceIds);
            this.LpcFlashSize = tmpLpcMem.LpcFlashSize;
            this.LpcProgramStart = tmpLpcMem.LpcProgramStart;
            this.LpcType = tmpLpcMem.LpcType;
        }
        public LpcMem(iHexFile hexDataFile, string XMLFileName)
            : this(XMLFileName)
        {
            // The XML layout is loaded first (by the chained constructor), so LpcMemAddData can
            // fill the sectors it lists.
            this.LpcMemAddData(hexDataFile);
        }
        public LpcMem(iHexFile hexDataFile)
        {
            LpcDevices tmpLpcDevices = new LpcDevices(true);
            // LPC1758 is in DefaultInit's table, so this lookup finds it and the image gets that
            // device's 0x80000-byte, 30-sector layout.
            LpcDevice tmpDevice = tmpLpcDevices.FindDevice("LPC1758");

            this.Device = tmpDevice;
            this.InitDeviceMem(tmpDevice);
            this.LpcMemAddData(hexDataFile);
        }
        public LpcMem(iHexFile hexDataFile, LpcDevice device)
        {
            // InitDeviceMem must run before LpcMemAddData, because LpcMemAddData sizes the image
            // from LpcFlashSize and fills sectors from SectorList.
            this.Device = device;
            this.InitDeviceMem(device);
            this.LpcMemAddData(hexDataFile);
        }
        public LpcMem(LpcDevice device)
        {
            this.Device = device;
            this.InitDeviceMem(device);
        }
        /****************************************************************
         * LpcMemAddData
         ***************************************************************/
        public void LpcMemAddData(iHexFile hexDataFile)
        {
            try
            {
                uint memFlashSize = this.LpcFlashSize;
                uint memProgStart = hexDataFile.fileDataStart;
                // Inclusive last address; for example, data starting at 0x1000 with 0x200 bytes
                // gives memProgEnd 0x11FF.
                uint memProgEnd = hexDataFile.fileDataStart + hexDataFile.fileDataSize - 1;

                // A new array replaces any earlier image, so an earlier UpdateMemData is lost and
                // only this HEX file's data remains.
                this._internalData = new byte[memFlashSize];
                // init memory data with 0xFF (Erased State)
                for (int i = 0; i < memFlashSize; i++)
                {
                    this._internalData[i] = 0xFF;
                }

                // HEXFile data to big to fit in Memory ?
                if (hexDataFile.fileDataStart + hexDataFile.fileDataSize > this._internalData.Length)
                {
                    // For example, start 0x7F00 with 0x200 bytes reaches 0x8100, which is past a
                    // 0x8000-byte flash. By the time this throws, the image has already been
                    // replaced by an all-0xFF one, while the sectors' data is unchanged.
                    throw new LpcMemException("Input HexFile is to large!");
                }

                // Add Data block to internal memory array (flash)
                hexDataFile.fileData.CopyTo(this._internalData, hexDataFile.fileDataStart);
                this.LpcProgramEnd = memProgEnd;

                //-----------------------------------------------------------------------------
                //=====> This is verified by the LPC Bootloader for LPC17xx <=====
                // Vector checksum, table entires 0-6
                //-----------------------------------------------------------------------------
                Int32 vectorChecksum = 0;
                // The checksum covers words 0 to 6 of the image, read little-endian from
                // memProgStart. It is negated and stored in word 7, so the eight words sum to 0
                // modulo 2^32. For example, if words 0 to 6 sum to 0x00001234, word 7 becomes
                // 0xFFFFEDCC. Int32 addition wraps, so overflow does no harm here.
                for (int i = 0; i < 7; i++)
                {
                    vectorChecksum += (Int32)(this._internalData[memProgStart + (i * 4)] |
                                              this._internalData[memProgStart + (i * 4) + 1] << 8 |
                                              this._internalData[memProgStart + (i * 4) + 2] << 16 |
                                              this._internalData[memProgStart + (i * 4) + 3] << 24);
                }
                vectorChecksum = 0 - vectorChecksum;

                // The checksum is written at memProgStart + 28, little-endian.
                this._internalData[(int)memProgStart + 28 + 0] = (byte)(vectorChecksum >> 0);
                this._internalData[(int)memProgStart + 28 + 1] = (byte)(vectorChecksum >> 8);
                this._internalData[(int)memProgStart + 28 + 2] = (byte)(vectorChecksum >> 16);
                this._internalData[(int)memProgStart + 28 + 3] = (byte)(vectorChecksum >> 24);


                //-----------------------------------------------------------------------------
                // Update Sector data used in internal sector list
                //-----------------------------------------------------------------------------
                foreach (LpcMemSector secX in this.SectorList)
                {
                    // Each sector copy is taken after the checksum is written, so the sector
                    // holding memProgStart carries the patched word.
                    uint secStart = secX.sectorStart;
                    uint secSize = secX.sectorSize;
                    uint secEnd = secStart + secSize - 1;

                    // A sector is refreshed when it starts at or before start + size and ends at
                    // or after start. For data at 0x1000 with 0x200 bytes in a 4096-byte layout,
                    // sector 1 (0x1000–0x1FFF) is copied and sector 2 (from 0x2000) is not.
                    // Sectors that fail the test keep whatever sectorData they already had.
                    if ((secStart <= hexDataFile.fileDataStart + hexDataFile.fileDataSize) &&
                        (secEnd >= hexDataFile.fileDataStart))
                    {
                        // A fresh array per sector, so later changes to the whole-flash image do
                        // not reach the sector copies.
                        secX.sectorData = new byte[secX.sectorSize];
                        Array.Copy(this._internalData, secStart, secX.sectorData, 0, secX.sectorSize);
                    }
                }
                this.LpcProgramStart = hexDataFile.fileDataStart;
                this.LpcProgramEnd = memProgEnd;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Sets the layout and identity from the device and allocates the image; call it before
        /// LpcMemAddData when there is no XML description.
        /// </summary>
        public int InitDeviceMem(LpcDevice device)
        {
            this.LpcType = device.Name;
            this.LpcFlashSize = device.FlashSize;
            this.LpcProgramStart = 0;
            this.LpcProgramEnd = device.FlashSize - 1;
            // The device's ID list is shared by reference, so changes through either object show
            // up in both.
            this.LpcDeviceIds = device.Ids;

            // Sectors for LPC17xx (262144, 524288)
            this.SectorList = new List<LpcMemSector>();
            uint secStart = 0; // absolute startAddress of sectors
            uint secSize = 0x1000;
            // The array starts zero-filled, not 0xFF, so GetMemData right after this call returns
            // zeros.
            this._internalData = new byte[device.FlashSize];
            // The first 16 sectors are 4096 bytes and the rest are 32768 bytes. With 30 sectors:
            // 16 × 4096 = 0x10000 and 14 × 32768 = 0x70000, so the total is 0x80000, and sector 16
            // starts at 0x10000.
            for (uint i = 0; i < device.SectorsCount; i++)
            {
                if (i < 16)
                {
                    secSize = 4096;
                }
                else
                {
                    secSize = 32768;
                }
                this.SectorList.Add(new LpcMemSector(i, secStart, secSize));
                secStart += secSize;
            }

            // Always returns 0.
            return (0);
        }
        /****************************************************************
         * Address2sector
         ***************************************************************/
        public int Address2sector(uint address)
        {
            // Returns -1 when no sector contains the address.
            int rVal = -1;
            foreach (LpcMemSector secX in this.SectorList)
            {
                // Linear search in list order, with an inclusive start and an exclusive end. In
                // the 30-sector layout, 0x0FFF maps to 0, 0x10000 to 16 and 0x18000 to 17.
                if ((address >= secX.sectorStart) && (address < (secX.sectorStart + secX.sectorSize)))
                {
                    rVal = (int)secX.sectorNum;
                    break;
                }
            }
            return (rVal);
        }

        public byte[] GetMemData()
        {
            // Always copies from address 0, not from LpcProgramStart; for example, LpcProgramEnd
            // 0x11FF gives a 0x1200-byte array including the erased bytes below the program.
            byte[] progData = new byte[this.LpcProgramEnd + 1];
            Array.Copy(this._internalData, 0, progData, 0, this.LpcProgramEnd + 1);
            return (progData);
        }

        public bool UpdateMemData(LpcMemChunk memChunk)
        {
            if (null != memChunk)
            {
                // The bounds check uses LpcFlashSize. Adding a uint to an int is done in long
                // arithmetic, so a large Address cannot wrap around and slip past the check.
                if ((null != memChunk.Data) && ((memChunk.Address + memChunk.Data.Length) <= this.LpcFlashSize))
                {
                    // Writes only to the whole-flash image, not to any sector's sectorData, so
                    // GetMemData sees the change and GetMemChunks does not.
                    Array.Copy(memChunk.Data, 0, this._internalData, memChunk.Address, memChunk.Data.Length);
                    return (true);
                }
            }
            return (false);
        }

        public List<LpcMemChunk> GetMemChunks(uint chunkSize, bool getUsedChunksOnly = false)
        {
            List<LpcMemChunk> lpcMemChunks = null;

            // Sizes that are not a multiple of 256 make the method return null rather than an
            // empty list.
            if ((chunkSize % 256) == 0)
            {
                byte[] chunkBuffer;
                lpcMemChunks = new List<LpcMemChunk>();

                foreach (LpcMemSector memSector in this.SectorList)
                {
                    // Integer division; for example, a 1024-byte chunk size gives 4 chunks in a
                    // 4096-byte sector and 32 in a 32768-byte sector.
                    uint chunksInSector = memSector.sectorSize / chunkSize;
                    for (int chunkInSector = 0; chunkInSector < chunksInSector; chunkInSector++)
                    {
                        // Set by position in the sector, before the empty-chunk filter runs.
                        bool sectorBegin = (chunkInSector == 0);

                        // Each chunk gets its own buffer, so chunks returned by the list do not
                        // alias sectorData.
                        chunkBuffer = new byte[chunkSize];
                        bool isChunkEmpty = true;
                        if (null != memSector.sectorData)
                        {
                            Array.Copy(memSector.sectorData, chunkInSector * (int)chunkSize, chunkBuffer, 0, (int)chunkSize);
                        }
                        else
                        {
                            // A sector with no copied data is reported as erased flash.
                            for (int i = 0; i < chunkSize; i++)
                            {
                                chunkBuffer[i] = 0xFF;
                            }
                        }

                        // Check if all data are 0xFF (empty)
                        for (int i = 0; i < chunkSize; i++)
                        {
                            if (chunkBuffer[i] != 0xFF)
                            {
                                isChunkEmpty = false;
                                break;
                            }
                        }
                        // With getUsedChunksOnly false, every chunk is returned; with it true,
                        // chunks that are entirely 0xFF are left out.
                        if ((!isChunkEmpty) || (!getUsedChunksOnly))
                        {
                            // Address example: sector 17 of the 30-sector layout starts at
                            // 0x18000, so its chunk index 2 with 1024-byte chunks is at 0x18800.
                            LpcMemChunk lpcMemChunk = new LpcMemChunk(memSector.sectorNum, sectorBegin, (uint)(memSector.sectorStart + (chunkInSector * chunkSize)), chunkBuffer);
                            lpcMemChunks.Add(lpcMemChunk);
                        }
                    }
                }
            }
            return (lpcMemChunks);
        }
    }
}
