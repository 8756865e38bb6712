using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// One board stand-in (stubs/LpcBoard) on its own pseudo-terminal, made by socat in a
    /// temporary folder; ended with the test.
    /// </summary>
    public sealed class Board : IDisposable
    {
        private readonly Process _socat;
        private readonly DirectoryInfo _dir;

        public string Port { get; }
        public string Dump { get; }

        public Board(params string[] options)
        {
            _dir = Directory.CreateTempSubdirectory("lpcboard");
            Port = Path.Combine(_dir.FullName, "tty");
            Dump = Path.Combine(_dir.FullName, "dump");
            string board = typeof(LpcBoard.Program).Assembly.Location;
            var start = new ProcessStartInfo("socat")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add("PTY,link=" + Port + ",raw,echo=0");
            start.ArgumentList.Add("EXEC:" + string.Join(" ", new[] { "dotnet", board, "--dump", Dump }.Concat(options)));
            _socat = Process.Start(start);
            var until = DateTime.Now.AddSeconds(20);
            while (!File.Exists(Path.Combine(Dump, "psoc-rows.txt")) || !File.Exists(Port))
            {
                if (DateTime.Now > until || _socat.HasExited)
                {
                    throw new InvalidOperationException("the board stand-in did not start: " + _socat.StandardError.ReadToEnd());
                }
                Thread.Sleep(50);
            }
        }

        public byte[] LpcFlash => File.ReadAllBytes(Path.Combine(Dump, "lpc-flash.bin"));
        public byte[] AvrFlash => File.ReadAllBytes(Path.Combine(Dump, "avr-flash.bin"));
        public string[] PsocRows => File.ReadAllLines(Path.Combine(Dump, "psoc-rows.txt"));

        /// <summary>
        /// Stops the stand-in where it stands: the line stays open, but nothing answers.
        /// </summary>
        public void Pause()
        {
            Process.Start("kill", "-STOP " + _socat.Id).WaitForExit();
        }

        /// <summary>
        /// Ends the stand-in and its pseudo-terminal, as a board pulled off the line.
        /// </summary>
        public void Unplug()
        {
            if (!_socat.HasExited)
            {
                _socat.Kill(true);
            }
            _socat.WaitForExit();
        }

        public void Dispose()
        {
            Unplug();
            _dir.Delete(true);
        }
    }
}
