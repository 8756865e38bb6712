/*
 * Interface of a flash programming library reached over a serial port. It offers initialization
 * with a device name, port and baud rate, start calls for programming, reading and verifying that
 * report through a progress callback, Stop, saving a hex file and Dispose.
 */
using System;
using System.IO;
using System.IO.Ports;
using NLog;
using Dratara.BootCommands;
using Dratara.BootCommandsAVR;
using Dratara.BootCommandsPSoC;
using Dratara.IspI2cBridge;
using Dratara.NxpIsp;
using Dratara.PsocBootloader;

namespace LibLpcFlashISP
{
	public enum LpcFlashISPState
	{
		Idle,
		Connecting,
		Disconnecting,
		Erasing,
		Programming,
		InitializingPSoC,
		ProgrammingPSoC,
		Verifying,
		Reading,
		Done,
		Error,
		/// <summary>
		/// States from here on are errors; the ones before it are not.
		/// </summary>
		FirstErrorCode = Error,
		ConnectionError,
		ConnectionErrorWrongDevice,
		ErasingError,
		ProgrammingError,
		VerifyingError,
		ReadingError,
		InitializingPSoCError,
		InitializingPSoCErrorCrpEnabled,
		InitializingPSoCErrorNoPsoc,
		ProgrammingPSoCError,
		WaitingForReset
	}

	public enum LpcFlashISPInitResult
	{
		Ok,
		Error,
		UnknownDeviceName,
		ComIsUnavailable,
		DeviceDefinitionsNotFound
	}

	/// <summary>
	/// Progress callback that receives two counters together with the current state.
	/// </summary>
	public delegate void LpcFlashIspProgressUpdate(UInt32 progress, UInt32 stateProgress, LpcFlashISPState state);

	public interface ILpcFlashIsp : IDisposable
	{
		LpcFlashISPInitResult InitIsp(string deviceName, string com, UInt32 baudRate = 9600, FileInfo xmlDeviceDefinitionsFileInfo = null);
		void DeinitIsp();
		void StartProgramming(FileInfo hexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true);
		/// <summary>
		/// Takes a cyacd file in addition to the hex file. By default it checks the device ID,
		/// erases everything and verifies.
		/// </summary>
		void StartProgramming(FileInfo hexFileInfo, FileInfo cyacdFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true);
		void StartReading(LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true);
		void StartVerifying(FileInfo hexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true);
		void Stop();
		bool SaveHexFile(FileInfo hexFileInfo);
	}
}
