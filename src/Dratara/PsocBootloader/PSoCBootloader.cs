using System;

namespace Dratara.PsocBootloader
{
	// Programming states. The progressUpdate function can be used to get the current state and progress.
    public enum PSoCUpdateState
    {     
        Idle,               // Updater is idle
        Connecting,         // Connecting to bootloader
        Disconnecting,      // Disconnecting from bootloader
        Programming,        // Programming in progress
        Done,               // Programming done, without errors
        Error,              // Generic error happened during programming
        ConnectionError,    // Connection to bootloader could not be established
        /// <summary>
        /// The new firmware becomes active only after the target is reset.
        /// </summary>
        WaitingForReset     // Waiting for reset to make the FW active
    }

	// Provide the callback method to receive progress and state for different
	// operations, Program. The method must match the given type.
    public delegate void PSoCProgrammingProgressUpdate(UInt32 progress, PSoCUpdateState state);
}
