// Stand-in for the board: a PSoC bootloader, behind the bridge or alone on the line. Not
// Cypress's code; written from the library's command classes. It has no key and decrypts nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LpcBoard
{
    /// <summary>
    /// Answers bootloader frames `01 cmd lenLo lenHi data sumLo sumHi 17` and keeps the rows.
    /// </summary>
    public class PsocBootloader
    {
        private const int LastRow = 255;
        private const int MetadataSize = 56;

        /// <summary>
        /// Programmed rows by (array &lt;&lt; 16) | row; an erased row is absent and reads as zeros.
        /// </summary>
        public SortedDictionary<int, byte[]> Rows { get; } = new SortedDictionary<int, byte[]>();

        private readonly List<byte> _buffer = new List<byte>();
        private readonly string _signature;
        private byte _activeApp;

        public PsocBootloader(string signature)
        {
            _signature = signature;
        }

        /// <summary>
        /// The answer frame for a host frame, or null for Exit, which has none.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            if (frame.Length < 7 || frame[0] != 0x01)
            {
                return Answer(3);
            }
            int length = frame[2] | frame[3] << 8;
            if (frame.Length < length + 7 || frame[length + 6] != 0x17)
            {
                return Answer(3);
            }
            if ((ushort)(Sum(frame, length + 4) + (frame[length + 4] | frame[length + 5] << 8)) != 0)
            {
                return Answer(8);
            }
            byte[] data = frame.Skip(4).Take(length).ToArray();
            int key = length >= 3 ? data[0] << 16 | data[1] | data[2] << 8 : 0;
            switch (frame[1])
            {
                case 0x38:
                    // Silicon ID, revision, bootloader version.
                    return Answer(0, 0x93, 0x11, 0xC8, 0x04, 0x11, 1, 30, 1);
                case 0x37:
                    _buffer.AddRange(data);
                    return Answer(0);
                case 0x39:
                case 0x61:
                    if ((key & 0xFFFF) > LastRow)
                    {
                        return Answer(0x0A);
                    }
                    _buffer.AddRange(data.Skip(3));
                    Rows[key] = _buffer.ToArray();
                    _buffer.Clear();
                    Program.Dump();
                    return Answer(0);
                case 0x34:
                    if ((key & 0xFFFF) > LastRow)
                    {
                        return Answer(0x0A);
                    }
                    Rows.Remove(key);
                    Program.Dump();
                    return Answer(0);
                case 0x45:
                    _buffer.AddRange(data.Skip(3));
                    bool same = Row(key).SequenceEqual(_buffer);
                    _buffer.Clear();
                    return Answer(same ? 0 : 2);
                case 0x3A:
                    return Answer(0, (byte)-Sum(Row(key), Row(key).Length));
                case 0x32:
                    return Answer(0, 0, 0, LastRow & 0xFF, LastRow >> 8);
                case 0x33:
                    return Answer(0, Valid(), data[0] == _activeApp ? 1 : 0);
                case 0x36:
                    _activeApp = data[0];
                    return Answer(0, _activeApp);
                case 0x31:
                    return Answer(0, Valid());
                case 0x3C:
                    // The metadata sits at the start of the last row (one row lower for app 1).
                    byte[] metadata = new byte[MetadataSize];
                    byte[] row = Row(LastRow - data[0]);
                    Array.Copy(row, metadata, Math.Min(row.Length, MetadataSize));
                    return Answer(0, metadata);
                case 0x35:
                    return Answer(0);
                case 0x60:
                    byte[] signature = new byte[MetadataSize];
                    new byte[] { 1, 0, 2, 0, 0, 0, 7, 0 }.CopyTo(signature, 0);
                    byte[] text = Encoding.ASCII.GetBytes(_signature);
                    Array.Copy(text, 0, signature, 8, Math.Min(text.Length, 48));
                    return Answer(0, signature);
                case 0x3B:
                    return null;
                default:
                    return Answer(5);
            }
        }

        private byte[] Row(int key)
        {
            return Rows.TryGetValue(key, out byte[] row) ? row : new byte[128];
        }

        /// <summary>
        /// The application is valid when rows are programmed and all their bytes add up to zero.
        /// </summary>
        private int Valid()
        {
            return Rows.Count > 0 && Rows.Values.Sum(r => Sum(r, r.Length)) % 256 == 0 ? 1 : 0;
        }

        private static int Sum(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += data[i];
            }
            return sum;
        }

        private static byte[] Answer(int status, params object[] data)
        {
            var bytes = new List<byte> { 0x01, (byte)status, 0, 0 };
            foreach (object item in data)
            {
                if (item is byte[] array)
                {
                    bytes.AddRange(array);
                }
                else
                {
                    bytes.Add(Convert.ToByte(item));
                }
            }
            bytes[2] = (byte)(bytes.Count - 4);
            bytes[3] = (byte)((bytes.Count - 4) >> 8);
            int sum = (ushort)-Sum(bytes.ToArray(), bytes.Count);
            bytes.Add((byte)sum);
            bytes.Add((byte)(sum >> 8));
            bytes.Add(0x17);
            return bytes.ToArray();
        }
    }
}
