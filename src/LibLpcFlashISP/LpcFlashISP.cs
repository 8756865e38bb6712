/*
 * Drives in-system programming of a target chip over a serial link held in an NxpISP object.
 * InitIsp opens the link for a named device. Each Start method turns a HEX, CYACD or AVR hex file
 * into an ordered list of IspChunk jobs and starts a background thread that runs them. That
 * worker, IspMachine, executes one job per loop pass, retries failures, rewinds bridge command
 * runs to a repeat point and reports progress through the caller's callback. The job list, _state,
 * _run, _lpcMemory and _hexFile are shared between the caller's thread and the worker.
 */
using Dratara.BootCommands;
using Dratara.BootCommandsPSoC;
using Dratara.IntelHex;
using Dratara.IspI2cBridge;
using Dratara.IspI2cAvrBridge;
using Dratara.IspI2cPSoCBridge;
using Dratara.LPCMem;
using Dratara.NxpIsp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LibLpcFlashISP
{
    /// <summary>
    /// Provides method for In-System-Programming of LPC uControllers.
    /// </summary>
    public class LpcFlashISP : ILpcFlashIsp, IDisposable
    {
        /// <summary>
        /// ISP jobs list
        /// </summary>
        private enum IspJob
        {
            /// <summary>
            /// None is 0, the default value of Job, so a chunk whose constructor rejects its job
            /// keeps None, which IspMachine turns into the Error state. The Begin and End members
            /// only mark ranges: chunk constructors accept global jobs (None up to Disconnect) and,
            /// depending on the class, jobs strictly between LpcJobsBegin and LpcJobsEnd or
            /// strictly between BridgeJobsBegin and BridgeJobsEnd.
            /// </summary>
            None = 0,
            Connect,
            ConnectCheckId,
            Connect17,
            CheckCompatibility,
            Disconnect,
            GlobalJobsEnd,
            LpcJobsBegin,
            EraseSector,
            ProgramChunk,
            VerifyChunk,
            ReadChunk,
            LpcJobsEnd,
            BridgeJobsBegin,
            InitI2cBridge,
            InitI2cBridge17,
            ExecuteI2cBridge,
            DeinitI2cBridge,
            BridgeJobsEnd
        }

        /// <summary>
        /// Bytes per memory chunk: the image is cut into chunks of this size for programming,
        /// verifying and reading, and a read counts as failed unless exactly this many bytes come
        /// back.
        /// </summary>
        private const uint _chunkSize = 512;

        /// <summary>
        /// Serial ISP link, opened by InitIsp and disposed by DeinitIsp or Dispose; every Start
        /// method does nothing while it is null.
        /// </summary>
        private NxpISP _nIsp;
        /// <summary>
        /// Bridge that supplies the boot commands for the bridge jobs; set by the Start methods
        /// that take a CYACD or AVR hex file and used by the worker.
        /// </summary>
        private IIspI2cBridge _i2cBridge;
        /// <summary>
        /// Definition of the chip named in InitIsp; it stays null on the PSoCBridge17 path, and the
        /// combined Start methods then build no LPC image.
        /// </summary>
        private LpcDevice _lpcDevice;

        /// <summary>
        /// Thread running IspMachine for the current or last run; Start and Stop both wait on it
        /// for up to 2 seconds.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// Loop flag of the worker: Start sets it, and Stop or a fatal outcome in the worker clears
        /// it (refused connect, failed compatibility check, CRP-protected bridge, fifth failure of
        /// one job).
        /// </summary>
        private bool _run;
        private LpcFlashISPState _state;
        /// <summary>
        /// _stateProgress is the percentage within the current job group and _processProgress that
        /// of the whole list; IspUpdateProgress recomputes both after each job.
        /// </summary>
        private uint _stateProgress;
        private uint _processProgress;

        /// <summary>
        /// Memory image of the last prepared run; IspCheckCompatibility reads its program end, and
        /// IspMachineEnd merges read chunks into it.
        /// </summary>
        private LpcMem _lpcMemory;
        /// <summary>
        /// Ordered job list the worker runs by index; each prepare method rebuilds it, and
        /// IspCheckCompatibility removes entries from it while a run is in progress.
        /// </summary>
        private List<IspChunk> _programmingChunks;

        /// <summary>
        /// Port name and baud rate of the open link; they are only stored here and cleared by
        /// DeinitIsp.
        /// </summary>
        private string _com;
        private uint _comBaudRate;

        /// <summary>
        /// HEX image: loaded from a file while a run is prepared, replaced by Start, and rebuilt
        /// from read memory by IspMachineEnd so SaveHexFile can write it.
        /// </summary>
        private iHexFile _hexFile;

        /// <summary>
        /// Set by any ReadChunk job; tells IspMachineEnd to merge the read chunks into the image
        /// and rebuild _hexFile.
        /// </summary>
        private bool _updateMemory;

        private bool _disposed;

        /// <summary>
        /// Callback given to the last Start call; the worker calls it after each job, and Stop
        /// calls it on the caller's thread.
        /// </summary>
        private LpcFlashIspProgressUpdate _progressUpdate;

        /// <summary>
        /// ISP job chunk
        /// </summary>
        private class IspChunk
        {
            /// <summary>
            /// Job kind; stays None when the subclass constructor rejects the job it was given.
            /// </summary>
            public IspJob Job { get; protected set; }
            /// <summary>
            /// Zero-based position within its group, used for progress, except for EraseSector,
            /// where it is the sector number to erase.
            /// </summary>
            public uint Id { get; protected set; }
            /// <summary>
            /// Number of jobs in the chunk's group; IspUpdateProgress divides by it, so it must not
            /// be 0.
            /// </summary>
            public uint JobCount { get; protected set; }

            public IspChunk()
            {
            }
        }

        /// <summary>
        /// Global chunk
        /// </summary>
        private class IspChunkGlobal : IspChunk
        {
            /// <summary>
            /// Accepts only global jobs, None through Disconnect, and ignores memoryChunk; with any
            /// other job all three properties keep their defaults.
            /// </summary>
            public IspChunkGlobal(IspJob job, uint jobCount, uint id, LpcMemChunk memoryChunk) : base()
            {
                if (((job >= IspJob.None) && (job < IspJob.GlobalJobsEnd)))
                {
                    Job = job;
                    JobCount = jobCount;
                    Id = id;
                }
            }
        }

        /// <summary>
        /// LPC memory chunk
        /// </summary>
        private class IspChunkLpcMem : IspChunk
        {
            public LpcMemChunk MemoryChunk { get; protected set; }

            /// <summary>
            /// Accepts LPC jobs (EraseSector through ReadChunk) and global jobs, and keeps
            /// memoryChunk, which is null for erase jobs; any other job leaves every property at
            /// its default.
            /// </summary>
            public IspChunkLpcMem(IspJob job, uint jobCount, uint id, LpcMemChunk memoryChunk) : base()
            {
                if (((job > IspJob.LpcJobsBegin) && (job < IspJob.LpcJobsEnd)) || ((job >= IspJob.None) && (job < IspJob.GlobalJobsEnd)))
                {
                    Job = job;
                    JobCount = jobCount;
                    Id = id;
                    MemoryChunk = memoryChunk;
                }
            }
        }

        /// <summary>
        /// I2C bridge chunk
        /// </summary>
        private class IspChunkI2cBridge : IspChunk
        {
            public IBootCommands ChunkData { get; protected set; }

            /// <summary>
            /// Accepts bridge jobs and global jobs, and keeps the boot command, which is null for
            /// the init and deinit jobs.
            /// </summary>
            public IspChunkI2cBridge(IspJob job, uint jobCount, uint id, IBootCommands bridgeCommand) : base()
            {
                if ((job > IspJob.BridgeJobsBegin) && (job < IspJob.BridgeJobsEnd) || ((job >= IspJob.None) && (job < IspJob.GlobalJobsEnd)))
                {
                    Job = job;
                    JobCount = jobCount;
                    Id = id;
                    ChunkData = bridgeCommand;
                }
            }
        }

        /// <summary>
        /// C# Initializer
        /// </summary>
        public LpcFlashISP()
        {
            if (_nIsp != null)
            {
                _nIsp.Dispose();
            }
            _nIsp = null;
            _i2cBridge = null;

            _lpcDevice = null;
            _lpcMemory = null;
            _hexFile = null;

            _com = "";
            _comBaudRate = 0;

            // A new instance is idle with no link open; InitIsp must be called before any Start
            // method does anything.
            _state = LpcFlashISPState.Idle;
            _stateProgress = 0;
            _processProgress = 0;
        }

        /// <summary>
        /// C# destructor.
        /// </summary>
        ~LpcFlashISP()
        {
            // From the finalizer only the disposed flag is set; managed members are left alone,
            // since they may already have been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Dispose all usage resource. 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes second and later calls do nothing; only a call from Dispose()
            // releases the ISP link and the HEX file.
            if (!this._disposed)
            {
                if (disposing)
                {
                    if (_nIsp != null)
                    {
                        _nIsp.Dispose();
                    }
                    if (_hexFile != null)
                    {
                        _hexFile.Dispose();
                    }
                }
                this._disposed = true;
            }
        }

        public LpcFlashISPInitResult InitIsp(string deviceName, string com, uint baudRate = 9600, FileInfo xmlDeviceDefinitionsFileInfo = null)
        {
            // The result is Ok when a link opens for a known device name or for PSoCBridge17,
            // UnknownDeviceName when the definitions lack the name, ComIsUnavailable when the port
            // cannot be opened, and DeviceDefinitionsNotFound when a definitions file is missing;
            // other exceptions propagate.
            LpcFlashISPInitResult ret = LpcFlashISPInitResult.Error;
            try
            {
                // A link left by an earlier InitIsp is closed first, so its port is free again.
                DeinitIsp();
                _com = com;
                _comBaudRate = baudRate;
                _state = LpcFlashISPState.Idle;
                _stateProgress = 0;
                _processProgress = 0;

                // The built-in device definitions are created first, then updated from the
                // optional XML file's full path.
                LpcDevices lpcDevices = new LpcDevices(true);

                if (xmlDeviceDefinitionsFileInfo != null)
                {
                    lpcDevices.UpdateDefs(xmlDeviceDefinitionsFileInfo.FullName);
                }

                // The PSoCBridge17 name opens the link with no device definition, so _lpcDevice
                // stays null; this path serves StartProgramming17 and StartProgrammingAVR17, which
                // build no LPC jobs.
                if (deviceName == "PSoCBridge17")
                {
                    _nIsp = new NxpISP(null, com, ((int)baudRate));
                    ret = LpcFlashISPInitResult.Ok;
                }
                else
                {
                    _lpcDevice = lpcDevices.FindDevice(deviceName);
                    // An unknown name leaves the link closed, since DeinitIsp already cleared it,
                    // so later Start calls do nothing.
                    if (_lpcDevice != null)
                    {
                        _nIsp = new NxpISP(_lpcDevice, com, ((int)baudRate));
                        ret = LpcFlashISPInitResult.Ok;
                    }
                    else
                    {
                        ret = LpcFlashISPInitResult.UnknownDeviceName;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                ret = LpcFlashISPInitResult.ComIsUnavailable;
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this clause must stay above
                // the IOException clause, which would otherwise match it.
                ret = LpcFlashISPInitResult.DeviceDefinitionsNotFound;
            }
            catch (IOException ex)
            {
                ret = LpcFlashISPInitResult.ComIsUnavailable;
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public void DeinitIsp()
        {
            // Calling this with nothing open only clears fields; the job list and the worker
            // thread are left as they are.
            if (_nIsp != null)
            {
                _nIsp.Dispose();
                _nIsp = null;
            }
            _i2cBridge = null;
            _lpcDevice = null;
            _lpcMemory = null;
            _hexFile = null;
            _com = "";
            _comBaudRate = 0;
        }

        public void StartProgramming17(FileInfo cyacdFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true)
        {
            try
            {
                // Without an open link the call returns without starting a worker or calling the
                // callback.
                if (_nIsp != null)
                {
                    // Convert CYACD to List of PSoC0 commands Data
                    if (cyacdFileInfo != null)
                    {
                        _i2cBridge = new IspI2cPSoCBridge(_nIsp, cyacdFileInfo);
                    }

                    // Bridge-only run: no LPC image is passed, and bridge17 selects Connect17 and
                    // Init17. Without a CYACD file the bridge kept from an earlier call, if any,
                    // is used; with no bridge at all, no job list is built.
                    prepareProgrammingChunks(null, _i2cBridge, chekDeviceId, erraseAll, verify, true);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        public void StartProgramming(FileInfo hexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true)
        {
            try
            {
                // Convert HEX to List of sector data
                if (_nIsp != null)
                {
                    _hexFile = new iHexFile(hexFileInfo);
                    // The LPC image is built from the HEX file and the device definition chosen in
                    // InitIsp.
                    LpcMem lpcMem = new LpcMem(_hexFile, _lpcDevice);
                    // erraseAll chooses between erasing every sector of the device and erasing
                    // only the sectors the image spans.
                    prepareProgrammingChunks(lpcMem, null, chekDeviceId, erraseAll, verify);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        public void StartProgramming(FileInfo hexFileInfo, FileInfo cyacdFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true)
        {
            try
            {
                // Convert HEX to List of sector data
                LpcMem lpcMem = null;
                if (_nIsp != null)
                {
                    // The LPC image is prepared only when a HEX file is given and InitIsp found a
                    // device definition, so this method also serves a run with bridge jobs alone.
                    if (hexFileInfo != null && _lpcDevice != null)
                    {
                        _hexFile = new iHexFile(hexFileInfo);
                        lpcMem = new LpcMem(_hexFile, _lpcDevice);
                    }

                    // Convert CYACD to List of PSoC0 commands Data
                    if (cyacdFileInfo != null)
                    {
                        _i2cBridge = new IspI2cPSoCBridge(_nIsp, cyacdFileInfo);
                    }

                    // bridge17 is false here, so the run connects with Connect or ConnectCheckId,
                    // checks compatibility when there is an LPC image, and initializes the bridge
                    // with Init.
                    prepareProgrammingChunks(lpcMem, _i2cBridge, chekDeviceId, erraseAll, verify);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        public void StartProgrammingAvr(FileInfo hexFileInfo, FileInfo avrHexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true)
        {
            try
            {
                // Convert HEX to List of sector data
                LpcMem lpcMem = null;
                if (_nIsp != null)
                {
                    if (hexFileInfo != null && _lpcDevice != null)
                    {
                        _hexFile = new iHexFile(hexFileInfo);
                        lpcMem = new LpcMem(_hexFile, _lpcDevice);
                    }

                    // Convert AVR to List of AVR commands
                    if (avrHexFileInfo != null)
                    {
                        // The AVR bridge supplies the command list for the ExecuteI2cBridge jobs.
                        _i2cBridge = new IspI2cAvrBridge(_nIsp, avrHexFileInfo);
                    }

                    prepareProgrammingChunks(lpcMem, _i2cBridge, chekDeviceId, erraseAll, verify);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        public void StartProgrammingAVR17(FileInfo avrHexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true, bool erraseAll = true, bool verify = true)
        {
            try
            {
                // Convert AVR to List of AVR commands
                if (_nIsp != null)
                {
                    if (avrHexFileInfo != null)
                    {
                        _i2cBridge = new IspI2cAvrBridge(_nIsp, avrHexFileInfo);
                    }
                    // Same job order as StartProgramming17, with AVR commands in place of PSoC
                    // ones.
                    prepareProgrammingChunks(null, _i2cBridge, chekDeviceId, erraseAll, verify, true);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        public void StartReading(LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true)
        {
            try
            {
                if (_nIsp != null)
                {
                    _hexFile = new iHexFile();
                    // The image is built from the device definition alone; the worker fills its
                    // chunks with read data, and IspMachineEnd turns them into a new _hexFile for
                    // SaveHexFile.
                    LpcMem lpcMem = new LpcMem(_lpcDevice);
                    prepareReadingChunks(lpcMem, chekDeviceId);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Verifies device memory against the HEX file content
        /// </summary>
        /// <param name="hexFileInfo"></param>
        /// <param name="progressUpdate"></param>
        /// <param name="chekDeviceId"></param>
        public void StartVerifying(FileInfo hexFileInfo, LpcFlashIspProgressUpdate progressUpdate, bool chekDeviceId = true)
        {
            try
            {
                // Convert HEX to List of sector data
                if (_nIsp != null)
                {
                    _hexFile = new iHexFile(hexFileInfo);
                    LpcMem lpcMem = new LpcMem(_hexFile, _lpcDevice);
                    // The verify list has no erase or program jobs, so the chip's flash is left
                    // unchanged.
                    prepareVerifyingChunks(lpcMem, chekDeviceId);
                    Start(progressUpdate);
                }
            }
            catch
            {
                throw;
            }
        }

        private void Start(LpcFlashIspProgressUpdate progressUpdate)
        {
            // A run reports its final state before its worker returns; while that worker runs,
            // setting _run again would let it go on over the new job list beside the new worker.
            _worker?.Join(2000);
            // The callback must be in place before the worker starts, since the worker calls it
            // after its first job.
            _progressUpdate = progressUpdate;
            _worker = new Thread(IspMachine);
            // A background thread does not keep the process alive if the caller exits during a
            // run.
            _worker.IsBackground = true;
            _worker.Name = "LpcFlashISPWorker";
            _run = true;
            // The HEX object is replaced by one built with the parameterless constructor; a read
            // run later overwrites it in IspMachineEnd.
            _hexFile = new iHexFile();
            _worker.Start();
        }

        public void Stop()
        {
            // The worker sees the cleared flag once its current job returns and leaves the loop;
            // Join waits at most 2 seconds for that before the idle state is sent to the callback
            // from the caller's thread.
            _run = false;
            _worker?.Join(2000);
            _state = LpcFlashISPState.Idle;
            _stateProgress = 0;
            _processProgress = 0;
            _progressUpdate?.Invoke(_processProgress, _stateProgress, _state);
        }

        public bool SaveHexFile(FileInfo hexFileInfo)
        {
            bool result = false;
            try
            {
                // Returns false and writes nothing when there is no HEX object or it holds no
                // data; errors while saving propagate.
                if ((_hexFile != null) && (_hexFile.fileData.Length > 0))
                {
                    _hexFile.save(hexFileInfo);
                    result = true;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds the job list in device order: connect (plus a compatibility check of the LPC
        /// image except on the 17 path), bridge jobs, erase, program, optional verify, bridge
        /// shut-down, disconnect. Erase comes before programming because flash must be erased
        /// before it is written. The list is both stored in _programmingChunks and returned.
        /// </summary>
        private List<IspChunk> prepareProgrammingChunks(LpcMem lpcMemory, IIspI2cBridge i2cBridge, bool chekDeviceId = false, bool erraseAll = true, bool verify = true, bool bridge17 = false)
        {
            try
            {
                // A start with no jobs leaves no list, so the worker does not run the previous
                // run's jobs again.
                _programmingChunks = null;
                // someJobs marks that a list is needed, lpcJobs that the image spans at least one
                // sector, and bridgeJobs that a bridge was given.
                bool someJobs = false;
                bool lpcJobs = false;
                bool bridgeJobs = false;
                int start = -1;
                int end = -1;

                List<LpcMemChunk> lpcMemoryChunks = null;
                List<IBootCommands> i2cBridgeCommands = null;

                if (lpcMemory != null)
                {
                    _lpcMemory = lpcMemory;
                    // Without erasing all, sectors outside the image keep what they hold, so only
                    // the image's chunks are programmed and verified.
                    lpcMemoryChunks = lpcMemory.GetMemChunks(_chunkSize, !erraseAll);
                    // Example: with a definition of 30 sectors and erraseAll set, sectors 0 to 29
                    // are erased; otherwise only the sectors from that of LpcProgramStart to that
                    // of LpcProgramEnd are erased.
                    if (erraseAll)
                    {
                        start = 0;
                        end = (int)(_lpcDevice.SectorsCount - 1);
                    }
                    else
                    {
                        start = lpcMemory.Address2sector(lpcMemory.LpcProgramStart);
                        end = lpcMemory.Address2sector(lpcMemory.LpcProgramEnd);
                    }

                    // A negative start or end, or an end before the start, leaves no LPC jobs,
                    // although the image was stored in _lpcMemory.
                    if ((start >= 0) && (end >= 0) && ((end - start) >= 0))
                    {
                        someJobs = true;
                        lpcJobs = true;
                    }
                }

                if (i2cBridge != null)
                {
                    // Any bridge counts as work, even one with an empty command list; that run has
                    // only the bridge's init and deinit between connect and disconnect.
                    i2cBridgeCommands = i2cBridge.GetCommandsList();
                    someJobs = true;
                    bridgeJobs = true;
                }

                if ((someJobs == true) && ((lpcJobs == true) || (bridgeJobs == true)))
                {
                    _programmingChunks = new List<IspChunk>();
                }

                if (someJobs == true)
                {
                    if (bridge17)
                    {
                        // On the 17 path the connect is Connect17, and no compatibility check is
                        // added, as both callers pass no LPC image.
                        _programmingChunks.Add(new IspChunkGlobal(IspJob.Connect17, 1, 0, null));
                    }
                    else
                    {
                        if (chekDeviceId)
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.ConnectCheckId, 1, 0, null));
                        }
                        else
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.Connect, 1, 0, null));
                        }
                        // The check reads the LPC image; a run without one has nothing to check.
                        if (lpcJobs)
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.CheckCompatibility, 1, 0, null));
                        }
                    }
                }

                if (bridgeJobs == true)
                {
                    if (bridge17)
                    {
                        _programmingChunks.Add(new IspChunkI2cBridge(IspJob.InitI2cBridge17, 1, 0, null));
                    }
                    else
                    {
                        _programmingChunks.Add(new IspChunkI2cBridge(IspJob.InitI2cBridge, 1, 0, null));
                    }
                    // Each bridge command is one job whose Id is its index and whose JobCount is
                    // the number of commands; for example, 12 commands give Ids 0 to 11, each with
                    // JobCount 12.
                    for (uint i = 0; i < i2cBridgeCommands.Count; i++)
                    {
                        _programmingChunks.Add(new IspChunkI2cBridge(IspJob.ExecuteI2cBridge, (uint)i2cBridgeCommands.Count, i, i2cBridgeCommands[(int)i]));
                    }
                }

                if (lpcJobs == true)
                {
                    // Here Id is the sector number the worker passes to EraseSector; start and end
                    // are non-negative and start is not above end, so the uint cast keeps the
                    // value.
                    for (uint i = (uint)start; i <= end; i++)
                    {
                        _programmingChunks.Add(new IspChunkLpcMem(IspJob.EraseSector, (uint)(end - start + 1), i, null));
                    }

                    // Program and verify jobs share the same chunk objects, so each verify
                    // compares against exactly the data that was programmed.
                    for (uint i = 0; i < lpcMemoryChunks.Count; i++)
                    {
                        _programmingChunks.Add(new IspChunkLpcMem(IspJob.ProgramChunk, (uint)lpcMemoryChunks.Count, i, lpcMemoryChunks[(int)i]));
                    }

                    if (verify)
                    {
                        for (uint i = 0; i < lpcMemoryChunks.Count; i++)
                        {
                            _programmingChunks.Add(new IspChunkLpcMem(IspJob.VerifyChunk, (uint)lpcMemoryChunks.Count, i, lpcMemoryChunks[(int)i]));
                        }
                    }
                }

                // The bridge's Deinit disconnects, so it comes after the LPC jobs; the bridge's
                // RAM area does not overlap the LPC's buffers.
                if (bridgeJobs == true)
                {
                    _programmingChunks.Add(new IspChunkI2cBridge(IspJob.DeinitI2cBridge, 1, 0, null));
                }

                if (someJobs == true)
                {
                    // Disconnect gets Id 1 of 1, so its group progress reads 100.
                    _programmingChunks.Add(new IspChunkGlobal(IspJob.Disconnect, 1, 1, null));
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return _programmingChunks;
        }

        private List<IspChunk> prepareReadingChunks(LpcMem lpcMemory, bool chekDeviceId = false)
        {
            try
            {
                // No list is built unless the image spans at least one sector; the sector range
                // serves only that check.
                _programmingChunks = null;
                if (lpcMemory != null)
                {
                    _lpcMemory = lpcMemory;

                    int start = lpcMemory.Address2sector(lpcMemory.LpcProgramStart);
                    int end = lpcMemory.Address2sector(lpcMemory.LpcProgramEnd);
                    List<LpcMemChunk> lpcMemoryChunks = lpcMemory.GetMemChunks(_chunkSize, false);

                    if ((start >= 0) && (end >= 0) && ((end - start) >= 0))
                    {
                        _programmingChunks = new List<IspChunk>();
                        if (chekDeviceId)
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.ConnectCheckId, 1, 0, null));
                        }
                        else
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.Connect, 1, 0, null));
                        }

                        // One ReadChunk job per 512-byte chunk; the worker fills each chunk's
                        // Data, so the list holds the read results until IspMachineEnd collects
                        // them.
                        for (uint i = 0; i < lpcMemoryChunks.Count; i++)
                        {
                            _programmingChunks.Add(new IspChunkLpcMem(IspJob.ReadChunk, (uint)lpcMemoryChunks.Count, i, lpcMemoryChunks[(int)i]));
                        }

                        _programmingChunks.Add(new IspChunkGlobal(IspJob.Disconnect, 1, 1, null));
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return _programmingChunks;
        }

        private List<IspChunk> prepareVerifyingChunks(LpcMem lpcMemory, bool chekDeviceId = false)
        {
            try
            {
                _programmingChunks = null;
                if (lpcMemory != null)
                {
                    _lpcMemory = lpcMemory;

                    int start = lpcMemory.Address2sector(lpcMemory.LpcProgramStart);
                    int end = lpcMemory.Address2sector(lpcMemory.LpcProgramEnd);
                    List<LpcMemChunk> lpcMemoryChunks = lpcMemory.GetMemChunks(_chunkSize);

                    if ((start >= 0) && (end >= 0) && ((end - start) >= 0))
                    {
                        _programmingChunks = new List<IspChunk>();
                        if (chekDeviceId)
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.ConnectCheckId, 1, 0, null));
                        }
                        else
                        {
                            _programmingChunks.Add(new IspChunkGlobal(IspJob.Connect, 1, 0, null));
                        }

                        for (uint i = 0; i < lpcMemoryChunks.Count; i++)
                        {
                            // Only verify jobs sit between connect and disconnect; with no
                            // compatibility check here, chunks in sectors the connected chip lacks
                            // are skipped by the worker rather than removed.
                            _programmingChunks.Add(new IspChunkLpcMem(IspJob.VerifyChunk, (uint)lpcMemoryChunks.Count, i, lpcMemoryChunks[(int)i]));
                        }

                        _programmingChunks.Add(new IspChunkGlobal(IspJob.Disconnect, 1, 1, null));
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return _programmingChunks;
        }

        private void IspMachine()
        {
            // jobCounter is the index of the next job. rewindCounter is the index a failed bridge
            // command jumps back to; it is 0 (the connect job) until a command marked RepeatPoint
            // succeeds. deviceRetries counts the failures of the current job.
            int jobCounter = 0;
            int rewindCounter = 0;
            int deviceRetries = 0;
            // The failed bridge command the last rewind went back from.
            int rewoundFrom = 0;

            try
            {
                // Without a link the worker exits at once, with no callback.
                if (_nIsp != null)
                {
                    IspAnswer ispAnswer;
                    // Placeholder so the progress call after the loop has a chunk even when no job
                    // ran; its Id 1 of 1 gives group progress 100.
                    IspChunk chunk = new IspChunkGlobal(IspJob.None, 1, 1, null);
                    // Each job case overwrites this; it stays only if no job runs.
                    _state = LpcFlashISPState.Error;

                    // The loop ends when the list is done, when a job or Stop clears _run, or when
                    // no list was prepared.
                    while (_run && (_programmingChunks != null) && (jobCounter < _programmingChunks.Count))
                    {
                        bool ispError = false;
                        chunk = _programmingChunks[jobCounter];
                        ispAnswer = new IspAnswer();

                        switch (chunk.Job)
                        {
                            case IspJob.Connect:
                                _state = LpcFlashISPState.Connecting;
                                // Progress is sent before connecting, so the caller sees
                                // Connecting while the link is being opened.
                                IspUpdateProgress(jobCounter, chunk);
                                // A refused connect clears _run and sets the error state inside
                                // IspConnect; ispError stays false, so there is no retry.
                                ispAnswer = IspConnect(false);
                                break;
                            case IspJob.ConnectCheckId:
                                _state = LpcFlashISPState.Connecting;
                                IspUpdateProgress(jobCounter, chunk);
                                ispAnswer = IspConnect(true);
                                break;
                            case IspJob.CheckCompatibility:
                                _state = LpcFlashISPState.Connecting;
                                // No progress is sent before the check; a passing check also
                                // removes jobs for sectors the connected chip lacks.
                                ispAnswer = IspCheckCompatibility();
                                if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                {
                                    // A chip the image does not fit ends the run as a wrong ID does.
                                    _state = (ispAnswer.Type == IspAnswerType.WRONG_DEVICE_ID) ? LpcFlashISPState.ConnectionErrorWrongDevice : LpcFlashISPState.ConnectionError;
                                    ispError = true;
                                    _run = false;
                                }
                                break;
                            case IspJob.Connect17:
                                _state = LpcFlashISPState.Connecting;
                                IspUpdateProgress(jobCounter, chunk);
                                ispAnswer = IspConnect17(false);
                                break;
                            case IspJob.Disconnect:
                                // The disconnect answer is not checked, so this job never fails
                                // the run.
                                ispAnswer = IspDisconnect();
                                break;
                            case IspJob.InitI2cBridge:
                                _state = LpcFlashISPState.InitializingPSoC;
                                if (chunk is IspChunkI2cBridge)
                                {
                                    // A CRP-protected target stops the run at once with its own
                                    // state; other failures are retried like any failed job.
                                    ispAnswer = _i2cBridge.Init();
                                    if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                    {
                                        if (ispAnswer.Type == IspAnswerType.CODE_READ_PROTECTION_ENABLED)
                                        {
                                            _state = LpcFlashISPState.InitializingPSoCErrorCrpEnabled;
                                            _run = false;
                                        }
                                        else
                                        {
                                            ispError = true;
                                        }
                                    }
                                }
                                break;
                            case IspJob.InitI2cBridge17:
                                _state = LpcFlashISPState.InitializingPSoC;
                                if (chunk is IspChunkI2cBridge)
                                {
                                    // Handled as InitI2cBridge, using the Init17 variant on the 17
                                    // path.
                                    ispAnswer = _i2cBridge.Init17();
                                    if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                    {
                                        if (ispAnswer.Type == IspAnswerType.CODE_READ_PROTECTION_ENABLED)
                                        {
                                            _state = LpcFlashISPState.InitializingPSoCErrorCrpEnabled;
                                            _run = false;
                                        }
                                        else
                                        {
                                            ispError = true;
                                        }
                                    }
                                }
                                break;
                            case IspJob.ExecuteI2cBridge:
                                _state = LpcFlashISPState.ProgrammingPSoC;
                                if (chunk is IspChunkI2cBridge)
                                {
                                    IspChunkI2cBridge chunkI2cBridge = chunk as IspChunkI2cBridge;
                                    // The command's DefaultDelay is passed after a cast to sbyte.
                                    ispAnswer = _i2cBridge.ExecuteCommand(chunkI2cBridge.ChunkData, ((sbyte)chunkI2cBridge.ChunkData.DefaultDelay));
                                    if (ispAnswer.Type == IspAnswerType.CMD_SUCCESS)
                                    {
                                        // A passed command marked RepeatPoint moves the rewind
                                        // target to the job right after it.
                                        if (chunkI2cBridge.ChunkData.RepeatPoint == true)
                                        {
                                            rewindCounter = jobCounter + 1;
                                        }
                                    }
                                    else
                                    {
                                        ispError = true;

                                        // Example: after a RepeatPoint command at index 5 has
                                        // passed, rewindCounter is 6; a failure at index 8 sets
                                        // rewoundFrom to 8 and resumes at 6, so jobs 6 and 7 run
                                        // again before 8 is retried.
                                        rewoundFrom = jobCounter;
                                        jobCounter = rewindCounter;

                                        // Resync the Boot Loader (from last rewindCounter point)
                                        BootCommandsPSocCmdSync syncBootCmd = new BootCommandsPSocCmdSync(); // Do Sync to set bootloader ready state
                                        // The sync command's answer replaces the failed one but is
                                        // not checked; ispError is already set, so the rewind and
                                        // the retry count still apply.
                                        ispAnswer = _i2cBridge.ExecuteCommand(syncBootCmd, 0); // Do not wait any time before Sync
                                    }
                                }
                                break;
                            case IspJob.DeinitI2cBridge:
                                if (_i2cBridge != null)
                                {
                                    // The answer of Deinit is ignored, so this job never fails the
                                    // run.
                                    _i2cBridge.Deinit();
                                }
                                break;
                            case IspJob.EraseSector:
                                _state = LpcFlashISPState.Erasing;
                                // Id is the sector number; a sector the connected chip lacks is
                                // skipped and counts as done.
                                if (chunk.Id < _nIsp.ConnectedDevice.SectorsCount)
                                {
                                    ispAnswer = _nIsp.EraseSector(chunk.Id);
                                    if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                    {
                                        ispError = true;
                                    }
                                }
                                break;
                            case IspJob.ProgramChunk:
                                _state = LpcFlashISPState.Programming;
                                if (chunk is IspChunkLpcMem)
                                {
                                    IspChunkLpcMem chunkLpcMem = chunk as IspChunkLpcMem;
                                    // Chunks in sectors beyond the connected chip are skipped and
                                    // count as done.
                                    if (chunkLpcMem.MemoryChunk.Sector < _nIsp.ConnectedDevice.SectorsCount)
                                    {
                                        ispAnswer = _nIsp.WriteData(chunkLpcMem.MemoryChunk.Sector, chunkLpcMem.MemoryChunk.Address, chunkLpcMem.MemoryChunk.Data);
                                        if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                        {
                                            ispError = true;
                                        }
                                    }
                                }
                                break;
                            case IspJob.VerifyChunk:
                                _state = LpcFlashISPState.Verifying;
                                if (chunk is IspChunkLpcMem)
                                {
                                    IspChunkLpcMem chunkLpcMem = chunk as IspChunkLpcMem;
                                    if (chunkLpcMem.MemoryChunk.Sector < _nIsp.ConnectedDevice.SectorsCount)
                                    {
                                        // The chunk's data is compared with the chip's memory at
                                        // its address; a mismatch or error is a failure that is
                                        // retried.
                                        ispAnswer = _nIsp.VerifyData(chunkLpcMem.MemoryChunk.Address, chunkLpcMem.MemoryChunk.Data);
                                        if (ispAnswer.Type != IspAnswerType.CMD_SUCCESS)
                                        {
                                            ispError = true;
                                        }
                                    }
                                }
                                break;
                            case IspJob.ReadChunk:
                                _state = LpcFlashISPState.Reading;
                                // Marks that IspMachineEnd must merge read data, even if this read
                                // then fails.
                                _updateMemory = true;
                                if (chunk is IspChunkLpcMem)
                                {
                                    IspChunkLpcMem chunkLpcMem = chunk as IspChunkLpcMem;
                                    if (chunkLpcMem.MemoryChunk.Sector < _nIsp.ConnectedDevice.SectorsCount)
                                    {
                                        // The read data replaces the chunk's Data, so the list
                                        // itself holds the results; anything but exactly 512 bytes
                                        // counts as a failed read.
                                        chunkLpcMem.MemoryChunk.Data = _nIsp.ReadData(chunkLpcMem.MemoryChunk.Address, _chunkSize);
                                        if ((chunkLpcMem.MemoryChunk.Data == null) || (chunkLpcMem.MemoryChunk.Data.Length != _chunkSize))
                                        {
                                            ispError = true;
                                        }
                                    }
                                }
                                break;
                            case IspJob.None:
                            default:
                                // ispError stays false, so the loop moves to the next job, whose
                                // case sets its own state.
                                _state = LpcFlashISPState.Error;
                                break;
                        }

                        // With _run cleared, jobCounter is not advanced and the loop ends at its
                        // next check.
                        if (_run)
                        {
                            if (ispError != true)
                            {
                                jobCounter++;
                                // Jobs run again after a rewind keep the count until the failed
                                // bridge command passes, so one that keeps failing ends the run.
                                if (jobCounter > rewoundFrom)
                                {
                                    deviceRetries = 0;
                                }
                            }
                            else
                            {
                                // A failing job is tried five times in all: the first four
                                // failures raise the count from 0 to 4, and the fifth failure,
                                // seen with 4, stops the run. Any successful job resets the count,
                                // except those run again after a rewind.
                                if (deviceRetries > 3)
                                {
                                    deviceRetries = 0;
                                    _run = false;

                                    // The current working state is turned into its error
                                    // counterpart; any other state is kept as it is.
                                    switch (_state)
                                    {
                                        case LpcFlashISPState.Connecting:
                                            _state = LpcFlashISPState.ConnectionError;
                                            break;
                                        case LpcFlashISPState.Erasing:
                                            _state = LpcFlashISPState.ErasingError;
                                            break;
                                        case LpcFlashISPState.Programming:
                                            _state = LpcFlashISPState.ProgrammingError;
                                            break;
                                        case LpcFlashISPState.InitializingPSoC:
                                            _state = LpcFlashISPState.InitializingPSoCError;
                                            break;
                                        case LpcFlashISPState.ProgrammingPSoC:
                                            _state = LpcFlashISPState.ProgrammingPSoCError;
                                            break;
                                        case LpcFlashISPState.Verifying:
                                            _state = LpcFlashISPState.VerifyingError;
                                            break;
                                        case LpcFlashISPState.Reading:
                                            _state = LpcFlashISPState.ReadingError;
                                            break;
                                    }
                                }
                                else
                                {
                                    deviceRetries++;
                                }
                            }
                        }
                        // Progress is sent after every pass, also for a retried or rewound job;
                        // jobCounter then names the next job to run.
                        IspUpdateProgress(jobCounter, chunk);
                    }
                    // IspMachineEnd runs however the loop ended, and sets Done unless an error
                    // state is set.
                    IspMachineEnd();
                    // After a complete run, jobCounter equals the list length, so process progress
                    // reads 100.
                    IspUpdateProgress(jobCounter, chunk);
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a port error, ends the run in an error state the caller
                // is told of.
                _state = LpcFlashISPState.Error;
                _progressUpdate?.Invoke(_processProgress, _stateProgress, _state);
            }

        }

        private void IspMachineEnd()
        {
            try
            {
                // States ordered at or after FirstErrorCode count as failures; for them no data is
                // merged and the state is kept.
                if (_state < LpcFlashISPState.FirstErrorCode)
                {
                    if (_updateMemory == true)
                    {
                        // Each ReadChunk entry's data is written into the image in list order, and
                        // the whole image then becomes a new HEX object that SaveHexFile can
                        // write.
                        foreach (IspChunk ispChunk in _programmingChunks)
                        {
                            if (ispChunk is IspChunkLpcMem)
                            {
                                IspChunkLpcMem chunkLpcMem = ispChunk as IspChunkLpcMem;
                                if (ispChunk.Job == IspJob.ReadChunk)
                                {
                                    if (chunkLpcMem.MemoryChunk != null)
                                    {
                                        _lpcMemory.UpdateMemData(chunkLpcMem.MemoryChunk);
                                    }
                                }
                            }
                        }
                        _hexFile = new iHexFile(0, _lpcMemory.GetMemData());
                    }

                    _state = LpcFlashISPState.Done;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private IspAnswer IspDisconnect()
        {
            // Disconnect runs outside the try, so an exception from it reaches the handler in
            // IspMachine.
            IspAnswer ispAnswer = _nIsp.Disconnect();
            try
            {
                // Success needs both a CMD_SUCCESS answer and the link reporting itself closed;
                // only the Data text differs, as IspMachine does not check this answer.
                if ((ispAnswer.Type == IspAnswerType.CMD_SUCCESS) && (_nIsp.Connected == false))
                {
                    ispAnswer.Data = "Disconnected";
                }
                else
                {
                    ispAnswer.Data = "Disconnection Error";
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return ispAnswer;
        }

        private IspAnswer IspConnect17(bool checkId)
        {
            IspAnswer ispAnswer = new IspAnswer();
            try
            {
                // The rate passed is 115200 whatever baud rate InitIsp was given.
                ispAnswer = _nIsp.Connect17(115200);
                if ((ispAnswer.Type == IspAnswerType.CMD_SUCCESS) && (_nIsp.Connected == true))
                {
                    ispAnswer.Data = "Connected";
                }
                else
                {
                    // A refused connect sets the matching error state and clears _run, so
                    // IspMachine stops without retrying; the link's own text is appended to
                    // Connection Error.
                    if (ispAnswer.Type == IspAnswerType.WRONG_DEVICE_ID)
                    {
                        _state = LpcFlashISPState.ConnectionErrorWrongDevice;
                    }
                    else
                    {
                        _state = LpcFlashISPState.ConnectionError;
                    }
                    ispAnswer.Data = "Connection Error" + ispAnswer.Data;
                    _run = false;
                }
            }
            catch (Exception ex)
            {
                // A connect that throws, as on a port error, fails like one that is refused.
                _state = LpcFlashISPState.ConnectionError;
                _run = false;
            }
            return ispAnswer;
        }

        private IspAnswer IspConnect(bool checkId)
        {
            IspAnswer ispAnswer = new IspAnswer();
            try
            {
                // With checkId set, the connect checks the chip against the device definition's ID
                // list; an empty list falls back to a plain connect.
                if ((checkId == true) && (_nIsp.Device.Ids.Count > 0))
                {
                    ispAnswer = _nIsp.Connect(_nIsp.Device.Ids);
                }
                else
                {
                    ispAnswer = _nIsp.Connect();
                }
                if ((ispAnswer.Type == IspAnswerType.CMD_SUCCESS) && (_nIsp.Connected == true))
                {
                    ispAnswer.Data = "Connected";
                }
                else
                {
                    // As in IspConnect17, a refusal sets ConnectionErrorWrongDevice for a wrong ID
                    // and ConnectionError otherwise, and clears _run.
                    if (ispAnswer.Type == IspAnswerType.WRONG_DEVICE_ID)
                    {
                        _state = LpcFlashISPState.ConnectionErrorWrongDevice;
                    }
                    else
                    {
                        _state = LpcFlashISPState.ConnectionError;
                    }
                    ispAnswer.Data = "Connection Error" + ispAnswer.Data;
                    _run = false;
                }
            }
            catch (Exception ex)
            {
                // A connect that throws, as on a port error, fails like one that is refused.
                _state = LpcFlashISPState.ConnectionError;
                _run = false;
            }
            return ispAnswer;
        }

        private IspAnswer IspCheckCompatibility()
        {
            IspAnswer ispAnswer = new IspAnswer();
            try
            {
                // A program ending past the chip's flash (LpcProgramEnd is the last address) is
                // reported as WRONG_DEVICE_ID. The CheckCompatibility case then clears _run, so
                // there are no retries.
                if (_lpcMemory.LpcProgramEnd >= _nIsp.ConnectedDevice.FlashSize)
                {
                    // Example: with a flash size of 0x8000, an image ending at 0x7FFF passes and
                    // one ending at 0x8000 is refused.
                    ispAnswer.Type = IspAnswerType.WRONG_DEVICE_ID;
                    ispAnswer.Data = "Insufficient Flash Size";
                }
                else
                {
                    // Drops erase jobs for sectors at or past the chip's sector count, and program
                    // jobs whose chunk lies there; after RemoveAt, i steps back so the element
                    // moved into slot i is checked too. Example: a definition with 30 sectors on a
                    // chip with 16 loses erase jobs 16 to 29.
                    for (int i = 0; i < _programmingChunks.Count; i++)
                    {
                        IspChunk chunk = _programmingChunks[i];
                        if ((chunk.Job == IspJob.EraseSector) && (chunk.Id >= _nIsp.ConnectedDevice.SectorsCount))
                        {
                            _programmingChunks.RemoveAt(i);
                            i--;
                        }
                        if ((chunk is IspChunkLpcMem) && (chunk.Job == IspJob.ProgramChunk) && ((chunk as IspChunkLpcMem).MemoryChunk.Sector >= _nIsp.ConnectedDevice.SectorsCount))
                        {
                            _programmingChunks.RemoveAt(i);
                            i--;
                        }
                    }

                    ispAnswer.Type = IspAnswerType.CMD_SUCCESS;
                    ispAnswer.Data = "Device Compatible";
                }
            }
            catch (Exception ex)
            {
            }
            return ispAnswer;
        }

        private void IspUpdateProgress(int jobCounter, IspChunk chunk)
        {
            // Integer percentages: job Id 3 in a group of 12 gives 300 / 12 = 25, and job 10 of a
            // 40-job list gives 1000 / 40 = 25.
            _stateProgress = (uint)(100 * chunk.Id) / chunk.JobCount;
            _processProgress = (uint)(100 * jobCounter) / (uint)_programmingChunks.Count;
            // The callback runs on the thread that calls this method, which is the worker in every
            // call here.
            _progressUpdate?.Invoke(_processProgress, _stateProgress, _state);
        }
    }
}
