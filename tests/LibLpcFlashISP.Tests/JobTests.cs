using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dratara.IntelHex;
using Dratara.LPCMem;
using Xunit;

namespace LibLpcFlashISP.Tests
{
    /// <summary>
    /// What the tests of the jobs share: a temporary folder, input files, and the progress
    /// callback with a wait for the end of a run.
    /// </summary>
    public abstract class JobTests : IDisposable
    {
        protected readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("lpctest");
        protected readonly List<LpcFlashISPState> _states = new List<LpcFlashISPState>();
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

        public void Dispose()
        {
            _dir.Delete(true);
        }

        internal static byte[] Image(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 13 + seed)).ToArray();
        }

        internal FileInfo TempFile(string name)
        {
            return new FileInfo(Path.Combine(_dir.FullName, name));
        }

        internal FileInfo HexFile(string name, uint start, byte[] data)
        {
            var file = TempFile(name);
            new iHexFile(start, data).save(file);
            return file;
        }

        /// <summary>
        /// The progress callback: records each state, and signals the end of a run. A failed run
        /// reports its error state twice, so only a final state after a working one counts.
        /// </summary>
        internal void Progress(uint progress, uint stateProgress, LpcFlashISPState state)
        {
            lock (_states)
            {
                bool running = _states.Count > 0 && !Final(_states.Last());
                _states.Add(state);
                if (running && Final(state))
                {
                    _ended.Set();
                }
            }
        }

        private static bool Final(LpcFlashISPState state)
        {
            return state == LpcFlashISPState.Done || state >= LpcFlashISPState.FirstErrorCode;
        }

        internal LpcFlashISPState WaitForEnd()
        {
            Assert.True(_ended.Wait(TimeSpan.FromSeconds(120)), "the run did not end");
            _ended.Reset();
            lock (_states)
            {
                return _states.Last();
            }
        }

        internal static byte[] ImageOf(FileInfo hex, string device)
        {
            return new LpcMem(new iHexFile(hex), new LpcDevices(true).FindDevice(device)).GetMemData();
        }
    }
}
