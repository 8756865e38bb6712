/*
 * Command-line example that initialises the library for one device on one port, starts a
 * programming job, and blocks until the progress callback reports how the job ended. The callback
 * prints each update, stores the final state and sets an event that Main waits on before
 * DeinitIsp. The process exit code is derived from that stored state.
 */
using System;
using System.IO;
using System.Threading;
using LibLpcFlashISP;

namespace FlashLpc
{
    /// <summary>
    /// The library's example: programs an LPC from an Intel HEX file, and a PSoC behind the LPC's
    /// bridge when a .cyacd file is given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: FlashLpc PORT DEVICE HEXFILE [CYACDFILE]");
                return 2;
            }

            var ended = new ManualResetEventSlim();
            var final = LpcFlashISPState.Idle;
            using (var isp = new LpcFlashISP())
            {
                // InitIsp takes the device name first and the port second, the reverse of the
                // command-line order.
                LpcFlashISPInitResult init = isp.InitIsp(args[1], args[0]);
                if (init != LpcFlashISPInitResult.Ok)
                {
                    Console.Error.WriteLine("InitIsp: " + init);
                    return 1;
                }

                // The three callback arguments are printed as the overall percentage, the state,
                // and the percentage within that state.
                LpcFlashIspProgressUpdate progress = (overall, inState, state) =>
                {
                    Console.WriteLine($"{overall,3} % {state} {inState} %");
                    // Done, or any state at or above FirstErrorCode, ends the run; every error
                    // state must sort after FirstErrorCode for this test to catch it.
                    if (state == LpcFlashISPState.Done || state >= LpcFlashISPState.FirstErrorCode)
                    {
                        final = state;
                        ended.Set();
                    }
                };
                if (args.Length > 3)
                {
                    isp.StartProgramming(new FileInfo(args[2]), new FileInfo(args[3]), progress);
                }
                else
                {
                    isp.StartProgramming(new FileInfo(args[2]), progress);
                }
                ended.Wait();
                isp.DeinitIsp();
            }
            // Exit code 0 only when the run ended in Done; 1 for a failed InitIsp or an error
            // state, 2 for missing arguments.
            return final == LpcFlashISPState.Done ? 0 : 1;
        }
    }
}
