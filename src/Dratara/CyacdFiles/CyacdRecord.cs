using System;
using System.Text;

namespace Dratara.CyacdFiles
{
    /// <summary>
    /// Class that holds the structure of a *.cyacd record
    /// contains function that calculates the cheksum and check the record
    /// </summary>
    public class CyacdRecord
    {
        /// <summary>
        /// Layout: [0] array ID, [1..2] row big-endian, [3..4] data length big-endian, [5..] data,
        /// then one checksum byte.
        /// </summary>
        private byte[] int_byte;

        private byte[] getData()
        {
            byte[] DataBytes = new byte[size];

            // The data begins at offset 5, after the 5-byte prefix, and its length is read from
            // the size field, not from the array length.
            Array.Copy(int_byte, 5, DataBytes, 0, size);

            return DataBytes;
        }

        /// <summary>
        /// gets the Array ID
        /// </summary>
        public byte arrayID
        {
            get
            {
                return int_byte[0];
            }
        }
        public ushort rowNumber
        {
            get
            {
                return (ushort)((int_byte[1] << 8) + int_byte[2]);
            }
        }
        public ushort size
        {
            get
            {
                return (ushort)((int_byte[3] << 8) + int_byte[4]);
            }
        }
        /// <summary>
        /// Gets the data section of the chyacd record
        /// </summary>
        public byte[] data
        {
            get
            {
                return getData();
            }
        }
  

        /// <summary>
        /// Creates a CyacdRecord class from a receiving message
        /// </summary>
        /// <param name="cyacdRecordStr">Record string from the *.cyacd file</param>
        /// <exception cref="Dratara.CyacdFiles.CyacdRecordException">Cyacd Record Exceptions</exception>
        public CyacdRecord(String cyacdRecordStr)
        {
            if ((cyacdRecordStr.Length > 0) && (cyacdRecordStr[0] == ':'))
            {
                int index = 0;
                //Remove Trailing chars
                cyacdRecordStr = cyacdRecordStr.TrimEnd('\r', '\n');

                // Characters after the ':' are taken two at a time; an odd trailing character is
                // ignored.
                int_byte = new byte[(cyacdRecordStr.Length - 1) / 2];
                byte tempByte = 0;
                byte checksum = 0;

                // The shortest record is the 5-byte prefix and the checksum.
                if (int_byte.Length < 6)
                {
                    throw new CyacdRecordException("Wrong cyacdRecord Record");
                }

                do
                {
                    tempByte = Byte.Parse(cyacdRecordStr.Substring(1 + index * 2, 2), System.Globalization.NumberStyles.HexNumber);

                    int_byte[index] = tempByte;
                    checksum += tempByte;
                    index++;
                } while (index < (cyacdRecordStr.Length - 1) / 2);


                // All record bytes, the checksum included, add up to zero mod 256.
                if (checksum != 0)
                {
                    throw new CyacdRecordException("cyacdRecord Checksum Error");
                }
                // The data must be as long as the size field says.
                if (int_byte.Length < size + 6)
                {
                    throw new CyacdRecordException("Wrong cyacdRecord Record");
                }
            }
            else
            {
                //Wrong record: error
                throw new CyacdRecordException("Wrong cyacdRecord Record");
            }
        }
        /// <summary>
        /// Creates a CyacdRecord class from Array ID, row, and Data
        /// </summary>
        /// <param name="arrayID">Array ID of the lib</param>
        /// <param name="rowNumber">Row number</param>
        /// <param name="data">Actual data </param>
        public CyacdRecord(byte arrayID, ushort rowNumber, byte[] data)
        {
            ushort dataSize;

            byte checksum = 0;
            byte TempByte = 0;
            int index = 0;

            if (data == null)
            { dataSize = 0; }
            else
            {
                dataSize = (ushort)data.Length;

                // Checked because the size field is 16 bits; 65536 bytes or more would be
                // truncated by the ushort cast.
                if (data.Length >= 0x10000)
                {
                    throw new CyacdRecordException("Oversized data");
                }
            }
            int_byte = new byte[dataSize + 6];


            TempByte = arrayID;
            checksum += TempByte;
            int_byte[index++] = TempByte; //Arr

            TempByte = (byte)(rowNumber >> 8);
            checksum += TempByte;
            int_byte[index++] = TempByte;

            TempByte = (byte)(rowNumber);
            checksum += TempByte;
            int_byte[index++] = TempByte;

            TempByte = (byte)(dataSize >> 8);
            checksum += TempByte;
            int_byte[index++] = TempByte;

            TempByte = (byte)(dataSize);
            checksum += TempByte;
            int_byte[index++] = TempByte;

            for (int Arraydex = 0; Arraydex < dataSize; Arraydex++)
            {
                TempByte = data[Arraydex];
                checksum += TempByte;

                int_byte[index++] = TempByte;
            }

            // Two's complement of the byte sum, so all record bytes including this one add up to
            // zero mod 256. For example, a sum of 0x34 gives 0xCC.
            checksum = (byte)(~checksum + 1);

            int_byte[index++] = checksum;
        }

        /// <summary>
        /// recomposes the record to string
        /// </summary>
        /// <returns>*.cyacd string</returns>
        override public string ToString()
        {
            StringBuilder recordString = new StringBuilder();

            //Start Char
            recordString.Append(":");

            for (int index = 0; index < int_byte.Length; index++)
            {
                recordString.AppendFormat("{0}", int_byte[index].ToString("X2"));
            }

            return recordString.ToString();

        }

    }
}
