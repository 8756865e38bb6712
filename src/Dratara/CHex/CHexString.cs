using System;
using System.Linq;
using System.IO;


namespace Dratara.CHex
{
    /// <summary>
    /// Set of Utilities for transform from Chex to Byte array and viceversa
    /// </summary>
    public static class CHexString
    {
        /// <summary>
        /// Converts a c string hex string into a byte array
        /// </summary>
        /// <param name="input_str">string of txt in c hex format 0x0F, 0x2B,....</param>
        /// <returns></returns>
        public static byte[] tobyte(string input_str)
        {
            // Commas, spaces, tabs and line breaks act as separators, so "0x0F, 0x2B" and
            // "0x0F 0x2B" give the same bytes, and toCHex's line breaks are read back too.
            var HexstringArray = input_str.Split(new char[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            byte[] output_Array = new byte[HexstringArray.Length];

            int index = 0;
            foreach (var HexString in HexstringArray)
            {
                // Convert.ToInt32 with base 16 accepts an optional 0x prefix. Values above 0xFF
                // are truncated to their low byte by the cast.
                output_Array[index++] = (byte)Convert.ToInt32(HexString, 16);
            }

            return output_Array;

        }

        /// <summary>
        /// Converts a byte in C Hex string with 0x0F, 0x21,  comma separated, and the number of byte perlines
        /// </summary>
        /// <param name="input">Byte array</param>
        /// <param name="linesize">Number of bytes per line 0 for no line return</param>
        /// <returns></returns>
        public static string toCHex(byte[] input, int linesize = 8)
        {
            StringWriter sw = new StringWriter();
            int ct = 0;
            
            foreach (Byte HexByte in input)
            {
                sw.Write("0x{0}", HexByte.ToString("X2"));
                ct++;
                // No separator is written after the last byte. A line break follows every
                // linesize-th byte's comma.
                if (ct < input.Length)
                {
                    sw.Write(", ");
                    if( (linesize>0) && ((ct % linesize) == 0) && (ct > 0))
                        sw.Write("\r\n");
                }
            }

            return sw.ToString();
        }
    }
}
