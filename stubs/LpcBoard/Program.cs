// Stand-in for the board, not its firmware: a plain console program that plays an NXP LPC in its
// ISP bootloader (with the I2C bridge and the PSoC and AVR bootloaders behind it), or, with
// --uart-psoc, a PSoC bootloader alone on the line. It reads the serial line from stdin and
// writes to stdout; socat gives it a pseudo-terminal. See shared/BOARD.md and the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LpcBoard
{
    /// <summary>
    /// Reads the options, keeps the dump up to date and feeds the line to the LPC or the PSoC.
    /// </summary>
    public static class Program
    {
        private static string _dumpDir;
        private static LpcIsp _lpc;
        private static PsocBootloader _psoc;
        private static AvrBootloader _avr;
        private static Stream _out;

        public static int Main(string[] args)
        {
            bool uartPsoc = false;
            uint partId = 0x3D00002B;
            uint flashSize = 0x8000;
            string signature = "BOARD;Stand-in";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--uart-psoc": uartPsoc = true; break;
                    case "--part": partId = uint.Parse(Hex(args[++i]), NumberStyles.HexNumber); break;
                    case "--flash": flashSize = uint.Parse(Hex(args[++i]), NumberStyles.HexNumber); break;
                    case "--signature": signature = args[++i]; break;
                    case "--dump": _dumpDir = args[++i]; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            _out = Console.OpenStandardOutput();
            _psoc = new PsocBootloader(signature);
            _avr = new AvrBootloader();
            _lpc = new LpcIsp(partId, flashSize, _psoc, _avr);
            if (_dumpDir != null)
            {
                Directory.CreateDirectory(_dumpDir);
            }
            Dump();

            Stream input = Console.OpenStandardInput();
            var frame = new List<byte>();
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                if (!uartPsoc)
                {
                    _lpc.Receive((byte)b);
                    continue;
                }
                // A PSoC frame starts with 0x01 and is 7 bytes longer than its data length.
                if (frame.Count == 0 && b != 0x01)
                {
                    continue;
                }
                frame.Add((byte)b);
                if (frame.Count >= 4 && frame.Count == frame[2] + (frame[3] << 8) + 7)
                {
                    byte[] answer = _psoc.Handle(frame.ToArray());
                    if (answer != null)
                    {
                        Send(answer);
                    }
                    frame.Clear();
                }
            }
            return 0;
        }

        private static string Hex(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
        }

        /// <summary>
        /// Writes bytes to the line at once.
        /// </summary>
        public static void Send(byte[] data)
        {
            _out.Write(data, 0, data.Length);
            _out.Flush();
        }

        /// <summary>
        /// Rewrites the three dump files; called after every change of a memory.
        /// </summary>
        public static void Dump()
        {
            if (_dumpDir == null)
            {
                return;
            }
            Write("lpc-flash.bin", _lpc.Flash);
            Write("avr-flash.bin", _avr.Flash);
            var rows = _psoc.Rows.OrderBy(r => r.Key).Select(r => $"{r.Key >> 16} {r.Key & 0xFFFF} {Convert.ToHexString(r.Value)}\n");
            Write("psoc-rows.txt", System.Text.Encoding.ASCII.GetBytes(string.Concat(rows)));
        }

        private static void Write(string name, byte[] data)
        {
            // Written beside and moved in place, so a reader never sees half a file.
            string path = Path.Combine(_dumpDir, name);
            File.WriteAllBytes(path + ".new", data);
            File.Move(path + ".new", path, true);
        }
    }
}
