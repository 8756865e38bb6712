/*
 * Describes LPC microcontrollers in a form XmlSerializer can read and write. LpcDevice holds a
 * name, flash size, sector count, accepted part IDs and a nested LpcDeviceProgrammingType with RAM
 * buffer addresses and memory-remap register settings. Numeric members are marked XmlIgnore, so
 * the serializer only sees string companion properties. Those format the numbers as "0x"-prefixed
 * hex (sector count as decimal) on save and parse them back into the typed properties on load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dratara.LPCMem
{
    /// <summary>
    /// device programming syntax, to read/write different sectors. (LPC 11xx)
    /// </summary>
    public class LpcDeviceProgrammingType
    {
        /// <summary>
        /// Written as an XML attribute of the element, not as a child element, and not converted.
        /// </summary>
        [XmlAttribute]
        [Obfuscation(ApplyToMembers = false,Feature ="renaming")]
        public string Name { get; set; }

        //Buff adress for data ( 256 byte per transfer) flash pages
        [XmlIgnore]
        public uint DataBuffAddress { get; set; }

        //for flash programming ( 64byte per transfer) flash pages
        [XmlIgnore]
        public uint CommandBuffAddress { get; set; }

        //register to switch the whole interrupt table / first 4k of flash
        [XmlIgnore]
        public uint MemRemapRegisterAddress { get; set; }

        //mem_map register value flash
        [XmlIgnore]
        public byte MemRemapRegisterValueFlash { get; set; }

        //mem_map register value bootloader
        [XmlIgnore]
        public byte MemRemapRegisterValueBoot { get; set; }

        #region Properties used by serializer

        /// <summary>
        /// Getter pads to eight uppercase hex digits, so 0x400 gives "0x00000400". Setter trims and
        /// parses base 16, which accepts an optional 0x prefix. A null value throws on Trim, and
        /// text that is not valid hex throws from Convert.
        /// </summary>
        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("DataBuffAddr")]
        public string DataBuffAddressHexStr
        {
            get
            {
                return "0x" + DataBuffAddress.ToString("X8");
            }
            set
            {
                DataBuffAddress = Convert.ToUInt32(value.Trim(), 16);
            }
        }

        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("CommandBuffAddr")]
        public string CommandBuffAddressHexStr
        {
            get
            {
                return "0x" + CommandBuffAddress.ToString("X8");
            }
            set
            {
                CommandBuffAddress = Convert.ToUInt32(value.Trim(), 16);
            }
        }

        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("RemapRegisterAddr")]
        public string MemRemapRegisterAddressHexStr
        {
            get
            {
                return "0x" + MemRemapRegisterAddress.ToString("X8");
            }
            set
            {
                MemRemapRegisterAddress = Convert.ToUInt32(value.Trim(), 16);
            }
        }

        /// <summary>
        /// Byte forms use two digits, so 2 gives "0x02". Parsing "0x100" or more throws an
        /// OverflowException instead of truncating.
        /// </summary>
        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("RemapFlash")]
        public string MemRemapRegisterValueFlashHexStr
        {
            get
            {
                return "0x" + MemRemapRegisterValueFlash.ToString("X2");
            }
            set
            {
                MemRemapRegisterValueFlash = Convert.ToByte(value.Trim(), 16);
            }
        }

        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("RemapBoot")]
        public string MemRemapRegisterValueBootHexStr
        {
            get
            {
                return "0x" + MemRemapRegisterValueBoot.ToString("X2");
            }
            set
            {
                MemRemapRegisterValueBoot = Convert.ToByte(value.Trim(), 16);
            }
        }

        #endregion

        /// <summary>
        /// XmlSerializer needs this parameterless constructor and fills the properties through the
        /// string setters afterwards.
        /// </summary>
        public LpcDeviceProgrammingType() { }
        public LpcDeviceProgrammingType(
            string name,
            uint dataBuffAddress,
            uint commandBuffAddress,
            uint memRemapRegisterAddress,
            byte memRemapRegisterValueFlash,
            byte memRemapRegisterValueBoot)
        {
            Name = name;
            DataBuffAddress = dataBuffAddress;
            CommandBuffAddress = commandBuffAddress;
            MemRemapRegisterAddress = memRemapRegisterAddress;
            MemRemapRegisterValueFlash = memRemapRegisterValueFlash;
            MemRemapRegisterValueBoot = memRemapRegisterValueBoot;
        }

        /// <summary>
        /// With defaultInit false, every address and value stays zero and Name stays null, the same
        /// as the parameterless constructor.
        /// </summary>
        public LpcDeviceProgrammingType(bool defaultInit)
        {
            if (defaultInit)
            {
                //11xx Series
                Name = "LPC11xx/LPC13xx";
                DataBuffAddress = 0x1000_0400;
                CommandBuffAddress = 0x1000_0300;
                MemRemapRegisterAddress = 0x4004_8000;
                MemRemapRegisterValueFlash = 0x02;
                MemRemapRegisterValueBoot = 0x00;
            }
        }
    }


    /// <summary>
    /// container for Lpc device options
    /// </summary>
    public class LpcDevice
    {
        /// <summary>
        /// Like the programming type's Name, this is stored as an attribute.
        /// </summary>
        [XmlAttribute]
        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        public string Name { get; set; }
        [XmlIgnore]
        public uint FlashSize { get; set; }
        [XmlIgnore]
        public uint SectorsCount { get; set; }
        /// <summary>
        /// Ids stays null after the parameterless constructor until the DeviceIdsListStr setter or
        /// the other constructor assigns it. The DeviceIdsListStr getter would then throw when it
        /// iterates.
        /// </summary>
        [XmlIgnore]
        public List<uint> Ids { get; set; }

        #region Properties used by serializer

        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("FlashSize")]
        public string FlashSizeHexStr
        {
            get
            {
                return "0x" + FlashSize.ToString("X8");
            }
            set
            {
                FlashSize = Convert.ToUInt32(value.Trim(), 16);
            }
        }
        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("SectorsCount")]
        public string SectorsCountStr
        {
            get
            {
                // Decimal with no prefix, so 16 sectors gives "16". The setter parses base 10
                // only.
                return $"{SectorsCount:D}";
            }
            set
            {
                SectorsCount = Convert.ToUInt32(value.Trim(), 10);
            }
        }

        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("Ids")]
        public string DeviceIdsListStr
        {
            get
            {
                // Each ID is written as "0x" plus eight hex digits and a semicolon, and the last
                // semicolon is removed afterwards. For {1, 42} this gives "0x00000001;0x0000002A".
                // An empty list gives "".
                StringBuilder buff = new StringBuilder();
                foreach (uint id in Ids)
                {
                    buff.AppendFormat("0x{0:X8};", id);
                }
                if (buff.Length > 0)
                    if (buff[buff.Length - 1] == ';')
                        buff.Remove(buff.Length - 1, 1);
                return buff.ToString();
            }
            set
            {
                // Items are split on ';' and trimmed. Empty items, items without a 0x/0X prefix
                // and items longer than ten characters are skipped without error. So "0x1; 12;
                // 0x2A" gives [1, 42]. The result replaces Ids rather than adding to it.
                List<string> strList = new List<string>(value.Split(';'));
                List<uint> ids = new List<uint>();
                foreach (string string_elem in strList)
                {
                    string buff = string_elem.Trim();
                    if (buff != "")
                    {
                        if (buff.StartsWith("0x") || buff.StartsWith("0X"))
                        {
                            // Ten characters is the prefix plus at most eight hex digits, so any
                            // accepted item fits in a uint.
                            if (buff.Length <= 10)
                            {
                                ids.Add(Convert.ToUInt32(buff, 16));
                            }
                        }
                    }
                }			
				Ids = ids;
			}
        }

        /// <summary>
        /// Serialized as a nested element using the programming type's own XML mapping. It is null
        /// when the object was built without one.
        /// </summary>
        [Obfuscation(ApplyToMembers = false, Feature = "renaming")]
        [XmlElement("ProgrammingType")]
        public LpcDeviceProgrammingType ProgrammingType { get; set; }

        #endregion

        public LpcDevice() { }
        /// <summary>
        /// The caller's list is stored by reference, so later changes to that list show up in Ids.
        /// </summary>
        public LpcDevice(
            string deviceName,
            uint flashSize,
            uint sectorsCount,
            List<uint> deviceIds,
            LpcDeviceProgrammingType programmingType)
        {
            Name = deviceName;
            FlashSize = flashSize;
            SectorsCount = sectorsCount;
            Ids = deviceIds;
            ProgrammingType = programmingType;
        }
    }
}
