/*
 * Decodes an application signature block. Bytes 0–7 hold four little-endian version words and
 * bytes 8–55 hold 48 ASCII bytes of "type;description", which the properties split from RawData on
 * each read.
 */
using System;
using System.Text;

namespace Dratara.PsocBootloader
{
    public class PSoCAppSignature
    {
        public byte[] RawData { get; private set; }

        public ushort[] Version {
            get
            {
                return new ushort[] {
                    (ushort)((RawData[1] << 8) | RawData[0]),
                    (ushort)((RawData[3] << 8) | RawData[2]),
                    (ushort)((RawData[5] << 8) | RawData[4]),
                    (ushort)((RawData[7] << 8) | RawData[6])
                };
            }
        }
        
        public string TypeAndDescription {
            get
            {
                byte[] resBytes = new byte[48];
                Array.Copy(RawData, 8, resBytes, 0, 48);
                // A first text byte of 0xFF is treated as an unwritten field and gives an empty
                // string. Otherwise trailing NULs are trimmed.
                if (resBytes[0] == 0xFF)
                {
                    return "";
                }
                return Encoding.ASCII.GetString(resBytes).TrimEnd('\0');
            }
        }

        public string Type {
            get
            {
                return TypeAndDescription.Split(new char[] {';'})[0];
            }
        }

        public string Description { 
            get
            {
                string[] MsgArr = TypeAndDescription.Split(new char[] { ';' });
                if (MsgArr.Length > 1)
                {
                    return MsgArr[1];
                } else
                {
                    return "";
                }
            }
        }

        public PSoCAppSignature(byte[] signatureBytes)
        {
            RawData = signatureBytes;
        }

        /// <summary>
        /// Case-sensitive check that the given string begins with Type followed by "_v". For
        /// example, Type "X" matches "X_v1.0" but not "X1" or "x_v1".
        /// </summary>
        public bool CheckTypeCompatibility(string signatureString)
        {
            if (string.Compare(Type, 0, signatureString, 0, Type.Length, false) == 0 
                &&  string.Compare("_v", 0, signatureString, Type.Length, 2, false) == 0)
            {
                return true;
            } else
            {
                return false;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}_v{1}.{2}.{3}.{4} ({5})", Type, Version[0], Version[1], Version[2], Version[3], Description);
        }
    }
}
