// Stand-in for the board: the AVR bootloader behind the LPC's bridge, with 32 KiB of flash in
// pages of 128 bytes. Not the AVR's firmware; written from the library's command classes.
using System;
using System.Linq;

namespace LpcBoard
{
    /// <summary>
    /// Answers frames of a 9-byte header (command, size, unlock word, address) and the data.
    /// </summary>
    public class AvrBootloader
    {
        private const int PageSize = 128;
        private const int UnlockWrite = 0xAA55;

        public byte[] Flash { get; } = Enumerable.Repeat((byte)0xFF, 0x8000).ToArray();

        /// <summary>
        /// The answer: the echoed header, then a result byte and its data; null for no answer.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            if (frame.Length < 9)
            {
                return null;
            }
            int size = frame[1] | frame[2] << 8;
            int unlock = frame[3] | frame[4] << 8;
            long address = BitConverter.ToUInt32(frame, 5);
            byte[] header = frame.Take(9).ToArray();
            switch (frame[0])
            {
                case 0x00:
                    // Version, one more byte, boot and application fuse ends, part size, device
                    // ID (3 bytes), page size, serial number (10 bytes).
                    return header.Concat(new byte[] { 0x03, 0x01, 0x00, 0xD8, 0x70 })
                        .Concat(BitConverter.GetBytes(Flash.Length))
                        .Concat(new byte[] { 0x0F, 0x95, 0x1E, PageSize, 0 })
                        .Concat(new byte[] { 0x41, 0x56, 0x52, 0x2D, 0x30, 0x30, 0x30, 0x30, 0x30, 0x31 }).ToArray();
                case 0x09:
                    return header;
                case 0x02:
                case 0x03:
                    if (unlock != UnlockWrite)
                    {
                        return Result(header, 0xFF);
                    }
                    if (address + size > Flash.Length || (frame[0] == 0x02 && frame.Length < 9 + size))
                    {
                        return Result(header, 0xFE);
                    }
                    if (frame[0] == 0x02)
                    {
                        Array.Copy(frame, 9, Flash, address, size);
                    }
                    else
                    {
                        Array.Fill(Flash, (byte)0xFF, (int)address, size);
                    }
                    Program.Dump();
                    return Result(header, 0x01);
                case 0x08:
                    long page = address - address % PageSize;
                    if (page + PageSize > Flash.Length)
                    {
                        return Result(header, 0xFE);
                    }
                    int sum = 0;
                    for (long i = page; i < page + PageSize; i++)
                    {
                        sum += Flash[i];
                    }
                    return Result(header, 0x01, (byte)sum, (byte)(sum >> 8));
                default:
                    return Result(header, 0xFF);
            }
        }

        private static byte[] Result(byte[] header, params byte[] result)
        {
            return header.Concat(result).ToArray();
        }
    }
}
