using System;
using System.Linq;
using System.Text;

namespace Dratara.CyacdFiles
{
    public class CyacdHeader
    {
        /// <summary>
        /// Six bytes of header: four for the silicon ID, one for the revision, one for the checksum
        /// type, written as 12 hex characters.
        /// </summary>
        private const int HeaderRawDataSize = 6;
        private byte[] _intRawData;
        private string _intType;

        /// <summary>
        /// Gets the siliconID of the Psoc
        /// </summary>
        public uint SiliconID
        {
            get
            {
                // Big-endian: bytes 0..3 of the header are the most to least significant bytes of
                // the silicon ID.
                return (((uint)_intRawData[0])<<24) + (((uint)_intRawData[1])<<16) + (((uint)_intRawData[2])<<8) + _intRawData[3];
            }
        }
        /// <summary>
        /// gets the siliconRev of the Psoc
        /// </summary>
        public byte SiliconRev
        {
            get
            {
                return _intRawData[4];
            }
        }
        /// <summary>
        /// gets the checksumtype of the Psoc
        /// </summary>
        public byte ChecksumType
        {
            get
            {
                return _intRawData[5];
            }
        }
        /// <summary>
        /// gets the part type of the hex record
        /// </summary>
        public string Type
        {
            get
            {
                return _intType;
            }
        }

        /// <summary>
        /// specific constructor for the *.cyacd HexRecord
        /// </summary>
        /// <param name="cyacdHeaderStr">Chyacd header string</param>
        public CyacdHeader(string cyacdHeaderStr)
        {
            if (cyacdHeaderStr.Length > 0)
            {
                int index = 0;

                //Remove Trailing chars
                cyacdHeaderStr = cyacdHeaderStr.TrimEnd('\r', '\n');

                _intRawData = new byte[HeaderRawDataSize];

                do
                {
                    // Any header line shorter than 12 hex characters throws from Substring.
                    byte b = Byte.Parse(cyacdHeaderStr.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber);
                    _intRawData[index] = b;
                    index++;
                } while (index < HeaderRawDataSize );

                // An optional quoted type string may follow the 12 hex characters. It is searched
                // for from index 12 on, and only the text between the first pair of quotes is
                // kept.
                if (cyacdHeaderStr.Length > 12)
                {
                    //Find the starting
                    int startTypeString = cyacdHeaderStr.IndexOf('\"',12);

                    //find the next "
                    int stopTypeString = -1;

                    if((startTypeString > 11) && (cyacdHeaderStr.Length >= startTypeString + 1))    //Start char
                    { stopTypeString = cyacdHeaderStr.IndexOf('\"', startTypeString + 1); }  //Stop char

                    //If a \" is found
                    if (startTypeString > -1 && stopTypeString > startTypeString)
                    {
                        _intType = cyacdHeaderStr.Substring(startTypeString + 1, stopTypeString - startTypeString - 1);
                    }


                }
                else
                {
                    _intType = null;
                }

            }
            else
            {
                throw new CyacdRecordException("Wrong cyacdHeader");
            }
        } 
         /// <summary>
        /// Specific constructor for generating a read cyacd header message from the siliconID, siliconRev, and the type string if any
        /// </summary>
        /// <param name="siliconID">PSoC SiliconID</param>
        /// <param name="siliconRev">PSoC Silicon Rev</param>
        /// <param name="type">Type string or NULL if none</param>
        public CyacdHeader(UInt32 siliconID, byte siliconRev, string type = null, Byte checksumType = 0)
        {
            _intRawData = new byte[HeaderRawDataSize];
            _intType = type;
           
            // Reverse of the SiliconID getter, so both read the same big-endian order.
            _intRawData[0] = (byte)(siliconID >> 24);
            _intRawData[1] = (byte)(siliconID >> 16);
            _intRawData[2] = (byte)(siliconID >> 8);
            _intRawData[3] = (byte)(siliconID);
            _intRawData[4] = siliconRev;
            _intRawData[5] = checksumType;

        }
        /// <summary>
        /// re-composes the cyacd header with the type file if exist
        /// </summary>
        /// <returns>cyacd header record</returns>
        override public string ToString()
        {
            StringBuilder messageString = new StringBuilder();


            for (int index = 0; index < HeaderRawDataSize; index++)
            {
                messageString.AppendFormat("{0}", _intRawData[index].ToString("X2"));
            }

            if (_intType != null)
            {
                // Written with a leading space and quotes, which is the form the parsing
                // constructor expects.
                messageString.AppendFormat(" \"{0}\"", _intType);
            }

            return messageString.ToString();
        }
    }
}
