// Stand-in for the board: the LPC's ISP bootloader, line by line, with its flash and RAM, and the
// I2C bridge that NxpISP starts at 0x10000600. Not NXP's code; written from the library's callers.
using System;
using System.Collections.Generic;
using System.Text;

namespace LpcBoard
{
    /// <summary>
    /// The ISP command interpreter of an LPC11xx/13xx/17xx, as far as the library uses it.
    /// </summary>
    public class LpcIsp
    {
        private const uint RamStart = 0x10000000;
        private const uint RamSize = 0x8000;
        private const uint BridgeCode = 0x10000600;
        private const int BridgeData = 0x1000;
        /// <summary>
        /// Bytes between two sum lines: 20 uuencoded lines of 45 bytes.
        /// </summary>
        private const int UuBlock = 900;

        private enum Mode
        {
            Command,
            Write,
            Read
        }

        public byte[] Flash { get; }

        private readonly byte[] _ram = new byte[RamSize];
        private readonly uint _partId;
        private readonly PsocBootloader _psoc;
        private readonly AvrBootloader _avr;
        private readonly StringBuilder _line = new StringBuilder();
        private bool _autobaud = true;
        private bool _echo = true;
        /// <summary>
        /// Set by the CYBTLDR line: the bridge firmware runs, and it never echoes.
        /// </summary>
        private bool _bridgeFirmware;
        private int _handshake;
        private bool _unlocked;
        private int _prepStart = -1;
        private int _prepEnd = -1;
        private Mode _mode = Mode.Command;
        private uint _address;
        private int _left;
        private readonly List<byte> _block = new List<byte>();
        private int _blockLines;

        public LpcIsp(uint partId, uint flashSize, PsocBootloader psoc, AvrBootloader avr)
        {
            _partId = partId;
            _psoc = psoc;
            _avr = avr;
            Flash = new byte[flashSize];
            Array.Fill(Flash, (byte)0xFF);
        }

        /// <summary>
        /// Takes one byte from the host.
        /// </summary>
        public void Receive(byte b)
        {
            if (_autobaud && b == '?')
            {
                _autobaud = false;
                _handshake = 1;
                Reply("Synchronized");
                return;
            }
            if (!_autobaud && _echo)
            {
                Program.Send(new[] { b });
            }
            if (b == 0x1B)
            {
                _line.Clear();
                return;
            }
            if (b == '\n')
            {
                return;
            }
            if (b != '\r')
            {
                _line.Append((char)b);
                return;
            }
            string line = _line.ToString();
            _line.Clear();
            if (line == "CYBTLDR 115200")
            {
                // The LPC1317 that already runs the bridge firmware.
                _autobaud = false;
                _echo = false;
                _bridgeFirmware = true;
                _handshake = 0;
                _mode = Mode.Command;
                Reply(line);
            }
            else if (!_autobaud && _mode == Mode.Write)
            {
                WriteLine(line);
            }
            else if (!_autobaud && _mode == Mode.Read)
            {
                if (line == "OK")
                {
                    int sent = Math.Min(UuBlock, _left);
                    _address += (uint)sent;
                    _left -= sent;
                }
                if (_left == 0)
                {
                    _mode = Mode.Command;
                }
                else if (line == "OK" || line == "RESEND")
                {
                    SendBlock();
                }
            }
            else if (!_autobaud)
            {
                Command(line);
            }
        }

        private static void Reply(params object[] lines)
        {
            var text = new StringBuilder();
            foreach (object line in lines)
            {
                text.Append(line).Append("\r\n");
            }
            Program.Send(Encoding.ASCII.GetBytes(text.ToString()));
        }

        private void Command(string line)
        {
            if (_handshake == 1 && line == "Synchronized")
            {
                _handshake = 2;
                Reply("OK");
                return;
            }
            if (_handshake == 2)
            {
                // The crystal frequency in kHz.
                _handshake = 0;
                Reply(uint.TryParse(line, out _) ? "OK" : "1");
                return;
            }
            string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
            {
                return;
            }
            var a = new uint[p.Length - 1];
            for (int i = 1; i < p.Length; i++)
            {
                if (!uint.TryParse(p[i], out a[i - 1]) && !(p[0] == "G" && i == 2))
                {
                    Reply(12);
                    return;
                }
            }
            switch (p[0])
            {
                case "A":
                    _echo = a[0] == 1 && !_bridgeFirmware;
                    Reply(0);
                    break;
                case "U":
                    _unlocked = a[0] == 23130;
                    Reply(_unlocked ? 0 : 16);
                    break;
                case "J":
                    Reply(0, _partId);
                    break;
                case "K":
                    // Always replies with the same fixed boot code version pair whatever the part,
                    // while a real LPC reports the version of its own boot ROM.
                    Reply(0, 7, 1);
                    break;
                case "N":
                    // Apart from the last word, which is derived from the part ID, these serial
                    // number words are fixed; a real LPC returns the unique serial number of the
                    // chip itself.
                    Reply(0, 0x4C504331, 0x33343300, 0x00C0FFEE, _partId ^ 0xA5A5A5A5);
                    break;
                case "W":
                    Transfer(a[0], a[1], false, Mode.Write);
                    break;
                case "R":
                    Transfer(a[0], a[1], true, Mode.Read);
                    break;
                case "P":
                    if (ValidSectors(a[0], a[1]))
                    {
                        _prepStart = (int)a[0];
                        _prepEnd = (int)a[1];
                    }
                    Reply(ValidSectors(a[0], a[1]) ? 0 : 7);
                    break;
                case "C":
                    Reply(Copy(a[0], a[1], a[2]));
                    break;
                case "E":
                    Reply(Erase(a[0], a[1]));
                    break;
                case "I":
                    BlankCheck(a[0], a[1]);
                    break;
                case "M":
                    Compare(a[0], a[1], a[2]);
                    break;
                case "G":
                    // Replies 0 without checking the unlock state and never leaves ISP: only the
                    // bridge address runs anything, and afterwards the stub is back in command
                    // mode, whereas a real LPC refuses Go while locked and jumps to the code at
                    // the address.
                    Reply(0);
                    if (a[0] == BridgeCode)
                    {
                        RunBridge();
                    }
                    break;
                default:
                    Reply(1);
                    break;
            }
        }

        /// <summary>
        /// The memory that holds count bytes from address, and the offset in it; null when none.
        /// </summary>
        private byte[] Memory(uint address, uint count, bool flashToo, out int offset)
        {
            offset = 0;
            if (flashToo && (ulong)address + count <= (ulong)Flash.Length)
            {
                offset = (int)address;
                return Flash;
            }
            if (address >= RamStart && (ulong)address - RamStart + count <= RamSize)
            {
                offset = (int)(address - RamStart);
                return _ram;
            }
            return null;
        }

        private void Transfer(uint address, uint count, bool flashToo, Mode mode)
        {
            if (address % 4 != 0)
            {
                Reply(13);
            }
            else if (count % 4 != 0)
            {
                Reply(6);
            }
            else if (Memory(address, count, flashToo, out _) == null)
            {
                Reply(14);
            }
            else
            {
                Reply(0);
                _address = address;
                _left = (int)count;
                _block.Clear();
                _blockLines = 0;
                _mode = count == 0 ? Mode.Command : mode;
                if (_mode == Mode.Read)
                {
                    SendBlock();
                }
            }
        }

        /// <summary>
        /// One line of a W transfer: a uuencoded data line, or the sum line after 20 data lines
        /// and after the last.
        /// </summary>
        private void WriteLine(string line)
        {
            if (_blockLines < 20 && _block.Count < _left)
            {
                _block.AddRange(UuDecode(line));
                _blockLines++;
                return;
            }
            uint sum = 0;
            foreach (byte b in _block)
            {
                sum += b;
            }
            if (uint.TryParse(line, out uint expected) && expected == sum && _block.Count <= _left)
            {
                Memory(_address, (uint)_block.Count, false, out int offset);
                _block.CopyTo(_ram, offset);
                _address += (uint)_block.Count;
                _left -= _block.Count;
                Reply("OK");
            }
            else
            {
                Reply("RESEND");
            }
            _block.Clear();
            _blockLines = 0;
            if (_left == 0)
            {
                _mode = Mode.Command;
            }
        }

        /// <summary>
        /// Sends the next block of an R transfer, then its sum line, and waits for OK or RESEND.
        /// </summary>
        private void SendBlock()
        {
            byte[] memory = Memory(_address, (uint)_left, true, out int offset);
            int count = Math.Min(UuBlock, _left);
            var text = new StringBuilder();
            uint sum = 0;
            for (int i = 0; i < count; i += 45)
            {
                int n = Math.Min(45, count - i);
                text.Append(UuEncode(memory, offset + i, n)).Append("\r\n");
            }
            for (int i = 0; i < count; i++)
            {
                sum += memory[offset + i];
            }
            text.Append(sum).Append("\r\n");
            Program.Send(Encoding.ASCII.GetBytes(text.ToString()));
        }

        private static string UuEncode(byte[] data, int start, int count)
        {
            var line = new StringBuilder();
            line.Append((char)(32 + count));
            for (int i = 0; i < count; i += 3)
            {
                int word = data[start + i] << 16;
                word |= (i + 1 < count ? data[start + i + 1] : 0) << 8;
                word |= i + 2 < count ? data[start + i + 2] : 0;
                for (int shift = 18; shift >= 0; shift -= 6)
                {
                    int c = (word >> shift) & 0x3F;
                    line.Append(c == 0 ? '`' : (char)(32 + c));
                }
            }
            return line.ToString();
        }

        private static byte[] UuDecode(string line)
        {
            int count = (line[0] - 32) & 0x3F;
            var data = new byte[count];
            for (int i = 0, c = 1; i < count; i += 3, c += 4)
            {
                int word = 0;
                for (int k = 0; k < 4; k++)
                {
                    word = (word << 6) | (c + k < line.Length ? (line[c + k] - 32) & 0x3F : 0);
                }
                for (int k = 0; k < 3 && i + k < count; k++)
                {
                    data[i + k] = (byte)(word >> (16 - 8 * k));
                }
            }
            return data;
        }

        /// <summary>
        /// Sectors 0 to 15 are 4 KiB, later ones 32 KiB, as LpcMem lays them out.
        /// </summary>
        private static uint SectorStart(uint sector)
        {
            return sector < 16 ? sector * 0x1000 : 0x10000 + (sector - 16) * 0x8000;
        }

        private bool ValidSectors(uint start, uint end)
        {
            return start <= end && SectorStart(end) < Flash.Length;
        }

        private bool Prepared(uint start, uint end)
        {
            return _prepStart >= 0 && start >= _prepStart && end <= _prepEnd;
        }

        private int Copy(uint flash, uint ram, uint count)
        {
            if (count != 256 && count != 512 && count != 1024 && count != 4096)
            {
                return 6;
            }
            if (flash % 256 != 0)
            {
                return 3;
            }
            if ((ulong)flash + count > (ulong)Flash.Length)
            {
                return 5;
            }
            if (ram % 4 != 0)
            {
                return 2;
            }
            byte[] source = Memory(ram, count, false, out int offset);
            if (source == null)
            {
                return 4;
            }
            if (!_unlocked)
            {
                return 15;
            }
            if (!Prepared(SectorOf(flash), SectorOf(flash + count - 1)))
            {
                return 9;
            }
            // Programming flash only clears bits.
            for (int i = 0; i < count; i++)
            {
                Flash[flash + i] &= source[offset + i];
            }
            _prepStart = -1;
            Program.Dump();
            return 0;
        }

        private uint SectorOf(uint address)
        {
            uint sector = 0;
            while (SectorStart(sector + 1) <= address)
            {
                sector++;
            }
            return sector;
        }

        private int Erase(uint start, uint end)
        {
            if (!ValidSectors(start, end))
            {
                return 7;
            }
            if (!_unlocked)
            {
                return 15;
            }
            if (!Prepared(start, end))
            {
                return 9;
            }
            uint last = Math.Min(SectorStart(end + 1), (uint)Flash.Length);
            Array.Fill(Flash, (byte)0xFF, (int)SectorStart(start), (int)(last - SectorStart(start)));
            _prepStart = -1;
            Program.Dump();
            return 0;
        }

        private void BlankCheck(uint start, uint end)
        {
            if (!ValidSectors(start, end))
            {
                Reply(7);
                return;
            }
            uint last = Math.Min(SectorStart(end + 1), (uint)Flash.Length);
            for (uint i = SectorStart(start); i < last; i++)
            {
                if (Flash[i] != 0xFF)
                {
                    uint word = i & ~3u;
                    Reply(8, word, BitConverter.ToUInt32(Flash, (int)word));
                    return;
                }
            }
            Reply(0);
        }

        private void Compare(uint first, uint second, uint count)
        {
            byte[] a = Memory(first, count, true, out int offsetA);
            byte[] b = Memory(second, count, true, out int offsetB);
            if (first % 4 != 0 || second % 4 != 0)
            {
                Reply(13);
            }
            else if (count % 4 != 0)
            {
                Reply(6);
            }
            else if (a == null || b == null)
            {
                Reply(14);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    if (a[offsetA + i] != b[offsetB + i])
                    {
                        Reply(10, i & ~3);
                        return;
                    }
                }
                Reply(0);
            }
        }

        /// <summary>
        /// The bridge: byte 0 at 0x10001000 is the command (0 PSoC, 1 AVR, 0x55 shut down), byte 1
        /// the frame length; the frame follows from 0x10001004, and the answer goes there too.
        /// </summary>
        private void RunBridge()
        {
            int length = _ram[BridgeData + 1];
            byte[] frame = new byte[length];
            Array.Copy(_ram, BridgeData + 4, frame, 0, length);
            byte[] answer = null;
            if (_ram[BridgeData] == 0)
            {
                answer = _psoc.Handle(frame);
            }
            else if (_ram[BridgeData] == 1)
            {
                answer = _avr.Handle(frame);
            }
            answer?.CopyTo(_ram, BridgeData + 4);
        }
    }
}
