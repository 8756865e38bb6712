/*
 * Converts between bytes and uuencoded text. uuEncode and uuDecode map each 3 bytes to 4
 * characters in the range 32–96. The Line methods add a length character for at most 45 bytes, and
 * the Block methods split data into such lines or join decoded lines back together.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace UUCodec
{
    public static class CSUUCodec
    {
        public static byte[] uuDecode(string sBuffer)
        {
            // An input length that is not a multiple of 4 returns null rather than throwing.
            if (((sBuffer.Length % 4) == 0))
            {
                List<byte> lstBytes = new List<byte>();
                byte[] bBuffer = Encoding.ASCII.GetBytes(sBuffer);


                // Checking input
                for (int i = 0; (i < sBuffer.Length); i++)
                {
                    if (((bBuffer[i] >= 32)
                                && (bBuffer[i] <= 96)))
                    {
                        // Subtracting 32 and masking to six bits makes the backquote (96) decode
                        // as 0, the same as a space.
                        bBuffer[i] = (byte)(bBuffer[i] - 32);
                        bBuffer[i] = (byte)(bBuffer[i] & 63);
                    } else
                    {
                        throw new Exception("Unknown char in the input string");
                    }
                }

                for (int i = 0; (i < sBuffer.Length); i = (i + 4))
                {
                    // For example, "!!!!" gives six-bit values 1, 1, 1, 1 and so the bytes 0x04,
                    // 0x10, 0x41.
                    lstBytes.Add((byte)((bBuffer[i] << 2) | bBuffer[i + 1] >> 4));
                    lstBytes.Add((byte)((bBuffer[i + 1] << 4) | bBuffer[i + 2] >> 2));
                    lstBytes.Add((byte)((bBuffer[i + 2] << 6) | bBuffer[i + 3]));
                }


                return lstBytes.ToArray();
            }

            return null;
        }

        public static byte[] uuDecodeLine(string sBuffer)
        {
            // The first character holds the byte count plus 32, e.g. 'M' means 45 bytes; a
            // backquote, like a space, means 0.
            int nBytes = (sBuffer[0] - 32) & 63;
            // Checks only for nBytes/3 complete groups; for example, 45 bytes need at least 61
            // characters. The copy then drops any decoded zero padding beyond nBytes.
            if (sBuffer.Length >= (nBytes / 3 * 4 + 1))
            {
                byte[] tmpBytes = new byte[nBytes];
                Array.Copy(uuDecode(sBuffer.Substring(1, sBuffer.Length - 1).TrimEnd(new char[] { '\r', '\n' })), tmpBytes, nBytes);
                return tmpBytes;
            }
            return null;
        }

        public static byte[] uuDecodeBlock(string sBuffer)
        {
            List<byte> ouputBytes = new List<byte>();
            // RemoveEmptyEntries drops the blank pieces left between CR and LF before decoding.
            foreach (string sLine in sBuffer.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ouputBytes.AddRange(uuDecodeLine(sLine));
            }
            return ouputBytes.ToArray();
        }


        public static string uuEncode(byte[] Data)
        {
            List<byte> lstColChar = new List<byte>();

            if ((Data.Length % 3) != 0)
            {
                // Array.Resize works on the local reference, so padding with zeros to a multiple
                // of 3 leaves the caller's array unchanged.
                Array.Resize<byte>(ref Data, (((Data.Length / 3) + 1) * 3));
            }

            for (int i = 0; (i < Data.Length); i = (i + 3))
            {
                lstColChar.Add((byte)(((Data[i] >> 2) & 63) + 32));
                lstColChar.Add((byte)(((((Data[i] << 4) 
                                | (Data[i + 1] >> 4)) & 63) + 32)));
                lstColChar.Add((byte)(((((Data[i + 1] << 2) 
                                | (Data[i + 2] >> 6)) & 63) + 32)));
                lstColChar.Add((byte)(((Data[i + 2] & 63) + 32)));
            }

            // A six-bit zero would encode as a space and is replaced by a backquote; for example,
            // three zero bytes encode as "````".
            for (int i = 0; i < lstColChar.Count; i++)
            {
                if (lstColChar[i] == 32)
                {
                    lstColChar[i] = 96;
                }
            }

            return (Encoding.ASCII.GetString(lstColChar.ToArray()));
        }


        public static string uuEncodeLine(byte[] Data)
        {
            if (Data.Length > 45)
            {
                throw new Exception("Date lenght exceed 45");
            }

            // The length character is Length+32, so 45 bytes give 'M'. An empty array gives a
            // space followed by an empty body.
            return (((char)(Data.Length + 32)).ToString() + uuEncode(Data));
        }


        public static string uuEncodeBlock(byte[] Data)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Data.Length; i+=45)
            {
                // Each line carries 45 bytes except the last. For example, 100 bytes give lines of
                // 45, 45 and 10, each ended by AppendLine's newline.
                int len = (i + 45) < Data.Length ? 45 : Data.Length - i;
                byte[] tmpData = new byte[len];
                Array.Copy(Data, i, tmpData,0, len);
                sb.AppendLine(uuEncodeLine(tmpData));
            }

            return sb.ToString();
        }
    }
}
