using System;
using System.Configuration;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Common.VddkApi.Implementation.Resources;
using Replay.Common.VddkApi.NativeWrapper;
using Replay.Logging;
using Replay.Common.Containers.Implementation.Buffers;
#pragma warning disable 618

namespace Replay.Common.VddkApi.Implementation
{
    public sealed class VddkApiNative : IVddkApiNative
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Serializes disk open and close across threads on this instance; reads and writes do not
        /// take this lock.
        /// </summary>
        private readonly object _openCloseLock = new object();
        public const string VddkConfigurationFileName = "config.vddk";
        private const string VddkApiInitializationTimeout = "VddkApiInitializationTimeoutMinutes";

        /// <summary>
        /// Controls how long to wait for the VDDK to initialize.
        /// </summary>
        private const uint DefaultInitializationTimeoutMinutes = 5;

        /// <summary>
        /// The major version of the VMware VDDK APIs that we are leveraging to interface with VMware.  This constant
        /// needs to be incremented whenever we start leveraging new functionality of VDDK that would break things when
        /// trying to use VDDK on a customer machine having an earlier version of VDDK (not forward-compatible).
        /// </summary>
        private const uint DiskMajorApiVersion = 8;

        /// <summary>
        /// The minor version of the VMware VDDK APIs that we are leveraging to interface with VMware.  This constant
        /// needs to be incremented whenever we start leveraging new functionality of VDDK that would break things when
        /// trying to use VDDK on a customer machine having an earlier version of VDDK (not forward-compatible).
        /// </summary>
        private const uint DiskMinorApiVersion = 0;

        private bool _initialized;

        /// <summary>
        /// Initializes virtual disk library. Must be called before any any other methods.
        /// </summary>
        /// <param name="infoLogCallback">A callback to log at the  eInfo level messages, can be null</param>
        /// <param name="warnLogCallback">A callback to log at the eWarning level messages, can be null</param>
        /// <param name="panicLogCallback">A callback to log at the ePanic level messages, can be null</param>
        /// <param name="libDir">Vddk directory</param>
        /// <param name="configFilePath">Path for configuration file with proxy settings</param>
        public unsafe void InitEx(VddkGenericLoggingCallback infoLogCallback, VddkGenericLoggingCallback warnLogCallback, VddkGenericLoggingCallback panicLogCallback, string libDir, string configFilePath)
        {
            // With no explicit path, the configuration file is looked for directly in the library
            // directory.
            configFilePath = configFilePath ?? Path.Combine(libDir, VddkConfigurationFileName);
            if (File.Exists(configFilePath))
            {
                _logger.Debug("VDDK will be using configuration file located at {0}", configFilePath);
            }
            else
            {
                _logger.Debug("VDDK configuration file cannot be found at {0}. No external configuration will be used", configFilePath);
                // A missing file is passed as null so the native library runs without external
                // configuration instead of failing on the path.
                configFilePath = null;
            }

            var libDirBin = Path.Combine(libDir, "bin");
            try
            {
                _logger.Debug("Initializing VDDK version {0}.{1}", DiskMajorApiVersion, DiskMinorApiVersion);

                // Each callback is wrapped so a null callback silently drops messages instead of
                // throwing inside a native logging thunk.
                LogFuncWrapper.SetInfoLogger(message => { if (infoLogCallback != null) { infoLogCallback(message); } });
                LogFuncWrapper.SetWarnLogger(message => { if (warnLogCallback != null) { warnLogCallback(message); } });
                LogFuncWrapper.SetPanicLogger(message => { if (panicLogCallback != null) { panicLogCallback(message); } });

                string pathVariable = Environment.GetEnvironmentVariable("PATH");
               // Add to front of path
                if (pathVariable == null || !pathVariable.Contains(libDirBin))
                {
                   _logger.Debug("Updating process PATH environment variable to include VDDK library directories '{0}' and '{1}'", libDir, libDirBin);
                   // The bin directory goes first so its native dependencies are resolved before
                   // any same-named DLLs elsewhere on PATH.
                   pathVariable = libDirBin + ";" + libDir + ";" + pathVariable;
                   Environment.SetEnvironmentVariable("PATH", pathVariable);
                }

                // Load libeay32.dll and ssleay32.dll if present
                NativeMethods.LoadLibrary(Path.Combine(libDirBin, "libeay32.dll"));
                // Loading these DLLs ahead of InitEx makes the bundled copies the ones used; the
                // results are not checked, so missing files are tolerated.
                NativeMethods.LoadLibrary(Path.Combine(libDirBin, "ssleay32.dll"));

                _logger.Debug("Initializing disk library {0}.{1}", DiskMajorApiVersion, DiskMinorApiVersion);
                // Initialization runs on a worker task so a hung native call can be abandoned
                // after the timeout; the task itself is not cancelled and may keep running.
                var tcs = Task.Factory.StartNew(() => NativeMethods.VixDiskLib_InitEx(DiskMajorApiVersion, DiskMinorApiVersion, new IntPtr(LogFuncWrapper.GetInfoLoggerThunk()), new IntPtr(LogFuncWrapper.GetWarnLoggerThunk()), new IntPtr(LogFuncWrapper.GetPanicLoggerThunk()), libDirBin, configFilePath));
                if (!tcs.Wait(GetVddkApiInitializationTimeout()))
                {
                    // The timeout is reported as an initialization failure, wrapped like any
                    // native error.
                    throw new VddkApiInitExFailedException(libDirBin, configFilePath, new TimeoutException(VddkApiImplementationLocalization.TheVddkDiskLibraryInitializationOperationTookTooLongAndWasCancelledExceptionString));
                }
                ThrowIfError(tcs.Result);
                _logger.Debug("Initialization succeeded");
                // Set only after success, so Exit does nothing if initialization failed or timed
                // out.
                _initialized = true;
            }
            catch (VddkApiException e)
            {
                // Native errors from ThrowIfError are rewrapped with the library and config paths;
                // other exception types propagate unchanged.
                throw new VddkApiInitExFailedException(libDirBin, configFilePath, e);
            }
        }

        /// <summary>
        /// Cleanup the virtual disk library. It is important to cleanup all open virtual disk handles as well.
        /// </summary>
        public void Exit()
        {
            if (_initialized)
            {
                // The flag is cleared before the native exit, so a second Exit call does nothing
                // even if the first throws.
                _initialized = false;
                _logger.Debug("Exiting VDDK API");
                NativeMethods.VixDiskLib_Exit();

                // Logger delegates are cleared after the native exit, so messages logged during
                // shutdown still reach the callbacks.
                LogFuncWrapper.SetInfoLogger((Action<string>)null);
                LogFuncWrapper.SetWarnLogger((Action<string>)null);
                LogFuncWrapper.SetPanicLogger((Action<string>)null);
            }
        }

        /// <summary>
        /// Connects to specified ESX server.
        /// </summary>
        /// <param name="connectParameters">The connect parameter</param>
        /// <returns>Virtual Disk Connection Handle</returns>
        public IntPtr Connect(ConnectParameters connectParameters)
        {
            _logger.Debug("Connecting to server '{0}' port '{1}', credential type {2}", connectParameters.ServerName, connectParameters.Port, connectParameters.CredentialType);
            var connectionHandle = IntPtr.Zero;
            var result = NativeMethods.VixDiskLib_Connect(ref connectParameters, ref connectionHandle);
            ThrowIfError(result);
            _logger.Debug("Connected successfully to server '{0}' port '{1}'. Connection handle - {2}", connectParameters.ServerName, connectParameters.Port, connectionHandle);
            return connectionHandle;
        }

        /// <summary>
        /// Connects to specified ESX server with additional options.
        /// </summary>
        /// <param name="connectParameters">The connect parameter</param>
        /// <param name="readOnly">Is the connection opened for read only access</param>
        /// <param name="snapshotRef">Snapshot reference</param>
        /// <param name="transportModes">Transport modes to try</param>
        /// <returns>Virtual Disk Connection Handle</returns>
        public IntPtr ConnectEx(ConnectParameters connectParameters, bool readOnly, string snapshotRef, string transportModes)
        {
            _logger.Debug("Connecting to server '{0}' port '{1}', credential type {2}, read-only {3}, snapshot ref '{4}', transport modes '{5}'",  connectParameters.ServerName, connectParameters.Port, connectParameters.CredentialType, readOnly, snapshotRef, transportModes);
            var connectionHandle = IntPtr.Zero;
            var result = NativeMethods.VixDiskLib_ConnectEx(ref connectParameters, readOnly, snapshotRef, transportModes, ref connectionHandle);
            ThrowIfError(result);
            _logger.Debug("Connected successfully to server '{0}' port '{1}'. Connection handle - {2}", connectParameters.ServerName, connectParameters.Port, connectionHandle);
            // Transport modes are only logged here; the list itself does not affect the
            // connection.
            _logger.Debug("Available transport modes: {0}", ListTransportModes());
            return connectionHandle;
        }

        /// <summary>
        /// Creates a new virtual disk.
        /// </summary>
        /// <param name="connectionHandle">Connection handle from a previous Connect call. Can be null for local operations.</param>
        /// <param name="path">Virtual Disk Path on ESX or local machine</param>
        /// <param name="createParameters">Create parameters like cluster size, adapter type etc</param>
        /// <param name="progressCallback">Optional. Progress Callback</param>
        /// <param name="progressCallbackState">Optional. Progress Callback State</param>
        public void Create(IntPtr connectionHandle, string path, CreateParameters createParameters, Func<object, int, bool> progressCallback, object progressCallbackState)
        {
            _logger.Debug("Creating disk '{0}' 0x{1:x} sectors large", path, createParameters.CapacityInSectors);
            // Returning false from progressCallback asks the native operation to stop; with no
            // callback the operation always continues.
            var result = NativeMethods.VixDiskLib_Create(connectionHandle, path, ref createParameters,
                (data, percentCompleted) =>
                {
                    bool shouldContinue = true;
                    if (progressCallback != null)
                    {
                        shouldContinue = progressCallback(progressCallbackState, percentCompleted);
                    }
                    return shouldContinue;
                }
                , IntPtr.Zero);
            ThrowIfError(result);

            _logger.Debug("Created disk successfully");
        }

        /// <summary>
        /// Clone the local VMDK disk to the remote ESXi.
        /// </summary>
        /// <param name="destinationConnection">ESXi connection handle</param>
        /// <param name="destinationDiskPath">Remote path</param>
        /// <param name="localConnection">Local connection handle</param>
        /// <param name="localDiskFileName">Local VMDK disk</param>
        /// <param name="createParameters">Disk creation parameters</param>
        /// <param name="progressCallback">Optional progress callback</param>
        /// <param name="progressCallbackState">Optional progress callback context</param>
        public void CloneFromLocalToRemote(IntPtr destinationConnection, string destinationDiskPath, IntPtr localConnection, string localDiskFileName, CreateParameters createParameters, Func<object, int, bool> progressCallback, object progressCallbackState)
        {
            _logger.Debug("Clone the local VMDK disk '{0}' to the remove ESXi server. Remote VMDK disk '{1}'", localDiskFileName, destinationDiskPath);
            // The trailing true is passed as the clone's final native flag; progress is handled as
            // in Create.
            var result = NativeMethods.VixDiskLib_Clone(destinationConnection, destinationDiskPath,
                localConnection, localDiskFileName, ref createParameters,
                (data, percentCompleted) =>
                    {
                        bool shouldContinue = true;
                        if (progressCallback != null)
                        {
                            shouldContinue = progressCallback(progressCallbackState, percentCompleted);
                        }
                        return shouldContinue;
                    }
                , IntPtr.Zero, true);
            ThrowIfError(result);

            _logger.Debug("Disk successfully cloned");
        }

        /// <summary>
        /// Creates a child virtual disk.
        /// </summary>
        /// <param name="diskHandle">Opened disk handle</param>
        /// <param name="childPath">Virtual Disk Path on ESX or local machine</param>
        /// <param name="diskType">Disk type</param>
        /// <param name="progressCallback">Optional. Progress Callback</param>
        /// <param name="progressCallbackState">Optional. Progress Callback State</param>
        public void CreateChild(IntPtr diskHandle, string childPath, DiskType diskType, Func<object, int, bool> progressCallback, object progressCallbackState)
        {
            _logger.Debug("Creating child disk disk '{0}' of type {1}", childPath, diskType);
            var result = NativeMethods.VixDiskLib_CreateChild(diskHandle, childPath, diskType, (data, percentCompleted) =>
                {
                    bool shouldContinue = true;
                    if (progressCallback != null)
                    {
                        shouldContinue = progressCallback(progressCallbackState, percentCompleted);
                    }
                    return shouldContinue;
                }
                , IntPtr.Zero);
            ThrowIfError(result);

            _logger.Debug("Created child disk successfully");
        }

        /// <summary>
        /// Attaches specified child disk to the specified parent disk.
        /// </summary>
        /// <param name="parentDiskHandle">Parent disk handle</param>
        /// <param name="childDiskHandle">Child disk handle</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "Don't care")]
        public void Attach(IntPtr parentDiskHandle, IntPtr childDiskHandle)
        {
            _logger.Debug("Attaching child disk to parent disk");
            var result = NativeMethods.VixDiskLib_Attach(parentDiskHandle, childDiskHandle);
            ThrowIfError(result);
            _logger.Debug("Attached child disk");
            // Only clears the local copy; callers still hold the old value and must treat the
            // parent handle as invalid after this call.
            parentDiskHandle = IntPtr.Zero; // this handle is invalidated after Attach() is called
        }

        /// <summary>
        /// Opens the virtual disk
        /// </summary>
        /// <param name="connectionHandle">Connection handle from a previous Connect call. Can be null for local operations.</param>
        /// <param name="path">Virtual Disk Path on ESX or local machine</param>
        /// <param name="openFlags">Open flags. Disk will be open in Read-Write mode.</param>
        /// <param name="cancellationToken">Cancellation token. If the token is cancelled the call will block until the virtual disk is opened and then the disk will be closed.</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        /// <returns>Virtual disk Handle</returns>
        public IntPtr Open(IntPtr connectionHandle, string path, OpenFlags openFlags, CancellationToken cancellationToken,
            bool handleProcessCorruptedStateExceptions = false)
        {
            var diskHandle = IntPtr.Zero;
            // The open runs under the open/close lock; cancellation is checked only before the
            // lock is taken and before the open starts, never during it.
            SynchronizeOpenCloseOperations(
                () =>
                {
                    diskHandle = OpenDisk(connectionHandle, path, openFlags, handleProcessCorruptedStateExceptions);
                },
                cancellationToken
            );
            return diskHandle;
        }

        /// <summary>
        /// Checks if disk already exists.
        /// </summary>
        /// <param name="connectionHandle">Connection handle from a previous Connect call. Can be null for local operations.</param>
        /// <param name="path">Virtual Disk Path on ESX or local machine</param>
        /// <returns>Is disk exists</returns>
        public bool DiskExists(IntPtr connectionHandle, string path)
        {
            // Checks the local file system only; the connection handle is not used, so remote
            // paths report as missing.
            return File.Exists(path);
        }

        /// <summary>
        /// Deletes a virtual disk.
        /// </summary>
        /// <param name="connectionHandle">Connection handle from a previous Connect call. Can be null for local operations.</param>
        /// <param name="path">Virtual Disk Path on ESX or local machine</param>
        public void Delete(IntPtr connectionHandle, string path)
        {
            _logger.Debug("Deleting VMDK '{0}'", path);
            var result = NativeMethods.VixDiskLib_Unlink(connectionHandle, path);
            ThrowIfError(result);
            _logger.Debug("Deleted VMDK '{0}'", path);
        }

        /// <summary>
        /// Get all metadata keys which have been defined on a virtual disk.
        /// </summary>
        /// <param name="diskHandle">Virtual disk handle</param>
        /// <returns>Array of keys</returns>
        public string[] GetMetadataKeys(IntPtr diskHandle)
        {
            var metadataLength = IntPtr.Zero;
            // The first call passes no buffer to learn the required size, which the library
            // reports through metadataLength.
            var result = NativeMethods.VixDiskLib_GetMetadataKeys(diskHandle, IntPtr.Zero, IntPtr.Zero, ref metadataLength);
            // Buffer-too-small is the expected answer to the sizing call; any other error is
            // raised.
            if (result != VixError.VIX_OK && result != VixError.VIX_E_BUFFER_TOO_SMALL)
            {
                // only insufficient buffer size is fine.
                ThrowIfError(result);
            }

            // The size comes from the sizing call; a value above int range fails in ToInt32.
            var buffer = Marshal.AllocCoTaskMem(metadataLength.ToInt32());
            try
            {
                result = NativeMethods.VixDiskLib_GetMetadataKeys(diskHandle, buffer, metadataLength, ref metadataLength);
                ThrowIfError(result);
                // Keys come back as zero-separated strings ending in a final terminator; dropping
                // that terminator prevents an empty trailing key, e.g. "a\0b\0" yields ["a", "b"].
                var metadataKeys = Utf8Marshaler.PtrToUtf8String(buffer, metadataLength.ToInt32() - 1); // Exclude the null-terminator.
                return metadataKeys.Split('\0');
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        /// <summary>
        /// Read the metadata value associated with the provided key.
        /// </summary>
        /// <param name="diskHandle">Virtual disk handle</param>
        /// <param name="key">Metadata key</param>
        /// <returns>Requested value</returns>
        public string ReadMetadata(IntPtr diskHandle, string key)
        {
            var buffer = IntPtr.Zero;
            try
            {
                var metadataLength = IntPtr.Zero;
                // Same two-step pattern as GetMetadataKeys: size first, then read into an exactly
                // sized buffer.
                var result = NativeMethods.VixDiskLib_ReadMetadata(diskHandle, key, IntPtr.Zero, IntPtr.Zero, ref metadataLength);
                if (result != VixError.VIX_OK && result != VixError.VIX_E_BUFFER_TOO_SMALL)
                {
                    // only insufficient buffer size is fine.
                    ThrowIfError(result);
                }

                buffer = Marshal.AllocCoTaskMem(metadataLength.ToInt32());
                result = NativeMethods.VixDiskLib_ReadMetadata(diskHandle, key, buffer, metadataLength, ref metadataLength);
                ThrowIfError(result);
                return Utf8Marshaler.PtrToUtf8String(buffer, metadataLength.ToInt32() - 1); // Exclude the null-terminator.
            }
            finally
            {
                // The buffer stays null if the sizing call throws; freeing a null pointer is a
                // no-op.
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        /// <summary>
        /// Writes a metadata value for a specified metadata key.
        /// </summary>
        /// <param name="diskHandle">Virtual disk handle</param>
        /// <param name="key">Metadata key</param>
        /// <param name="value">Value to be written</param>
        public void WriteMetadata(IntPtr diskHandle, string key, string value)
        {
            var result = NativeMethods.VixDiskLib_WriteMetadata(diskHandle, key, value);
            ThrowIfError(result);
        }

        /// <summary>
        /// Reads from a virtual disk.
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous open call</param>
        /// <param name="startSector">Sector position to start reading</param>
        /// <param name="numberOfSectors">, the number of sectors to read</param>
        /// <param name="buffer">The data from the disk is written into this buffer</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        public unsafe void Read(IntPtr diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer, bool handleProcessCorruptedStateExceptions)
        {
            // The managed buffer is pinned for the whole native call so the GC cannot move it
            // while the library writes into it.
            using (var scopedPin = buffer.Pin(false))
            {
                // The buffer must hold at least numberOfSectors sectors; the size is not checked
                // here.
                var result = QueryUnsafe(() => NativeMethods.VixDiskLib_Read(diskHandle, startSector, numberOfSectors, (byte*)scopedPin.Ptr.ToPointer()), handleProcessCorruptedStateExceptions);
                ThrowIfError(result);
            }
        }

        /// <summary>
        /// Writes to a virtual disk.
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous open call</param>
        /// <param name="startSector">Sector position to start writing</param>
        /// <param name="numberOfSectors">Disk Sector position to stop writing</param>
        /// <param name="buffer">Data to be written</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        public unsafe void Write(IntPtr diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer, bool handleProcessCorruptedStateExceptions)
        {
            using (var scopedPin = buffer.Pin(false))
            {
                // The native write reads directly from the pinned buffer, so it must stay pinned
                // until the call returns.
                var result = QueryUnsafe(() => NativeMethods.VixDiskLib_Write(diskHandle, startSector, numberOfSectors, (byte*)scopedPin.Ptr.ToPointer()), handleProcessCorruptedStateExceptions);
                ThrowIfError(result);
            }
        }

        /// <summary>
        /// Retrieves information of the specified disk.
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous open call</param>
        /// <returns>Disk Information</returns>
        public DiskInfo GetDiskInfo(IntPtr diskHandle)
        {
            var pDiskInfo = IntPtr.Zero;
            var result = NativeMethods.VixDiskLib_GetInfo(diskHandle, ref pDiskInfo);
            ThrowIfError(result);
            try
            {
                // The structure is copied into managed memory before the native block is freed in
                // finally.
                return (DiskInfo)Marshal.PtrToStructure(pDiskInfo, typeof(DiskInfo));
            }
            finally
            {
                NativeMethods.VixDiskLib_FreeInfo(pDiskInfo);
            }
        }

        /// <summary>
        /// If the client needs to access a virtual machine’s disks directly, this routine should be called first.
        /// When modifying files directly the Virtual Machine should not have any snapshot chains so that all changes go to the VM base disks.
        /// At present this is not enforced by VixDiskLib but it is strongly suggested that the client ensures that the Virtual Machine is being modified in that way.
        /// This call also protects against changes to the virtual machine by locking it while the client application is working.
        ///
        /// When the client calls VixDiskLib_PrepareForAccess(), the disk library tries to determine whether the current user is
        /// allowed to attempt raw disk I/O through disklib APIs like VixDiskLib_Read() and VixDiskLib_Write().   If it thinks that
        /// raw access is allowed, and the disk library can successfully lock the virtual machine, VIX_OK is returned.  If the client
        /// continues to use the connection past the end of the PrepareForAccess/EndAccess pair, this lock is maintained.  This is
        /// to protect against accidental changes to the VM from either a GUI (like Workstation) or another application (like
        /// Virtual Center) which would otherwise be likely to confuse the client application.
        ///
        /// If the lock fails because it is already locked, VIX_E_SOURCE_FILELOCKED is returned, and the VM is presumed protected.
        /// If the lock fails because the VM is in a state where the disk library can’t reliably lock it (e.g., during a snapshot operation), VIX_E_SOURCE_BUSY is returned.
        /// The client needs to retry the access preparation until access is granted or the reason for moving a VM from a locked to unlocked state goes away.
        /// In that case, the VDDK acts as if VIX_OK had been returned.These are called unprotected modes.
        ///
        /// Concurrent use of raw disk I/O to a single VM (such as by running multiple backup servers) has not been tested and is not recommended.
        /// It will probably work, but it is risky and produces large amount of extra load.
        /// </summary>
        /// <param name="connectParameters">Connect parameters from a previous Connect call</param>
        /// <param name="machineName">Machine name</param>
        public bool TryPrepareForAccess(ConnectParameters connectParameters, string machineName)
        {
            // Up to five attempts; a locked source waits a minute between tries, other failures
            // wait 60 ms.
            const int tryCnt = 5;
            var result = VixError.VIX_OK;
            for (int i = 0; i < tryCnt; i++)
            {
                result = NativeMethods.VixDiskLib_PrepareForAccess(ref connectParameters, machineName);
                if (result == VixError.VIX_OK)
                {
                    return true;
                }
                try
                {
                    // Any partial lock from the failed attempt is released before retrying;
                    // failures are ignored because there may be nothing to release.
                    EndAccess(connectParameters, machineName);
                }
                catch (VddkApiException e)
                {
                    _logger.DebugException(e, "Error during end access"); // We don't care if this fails, because we are not sure that EndAccess was called the previous call was successful
                }

                // If the source is locked, sleep for a minute and hope the other process releases it.
                int waitTime = result == VixError.VIX_E_SOURCE_FILELOCKED ? 1000 * 60 : 60;
                Thread.Sleep(waitTime);
            }
            string error = result.ToString();
            // Error text is fetched for logging only; the method reports failure by returning
            // false instead of throwing.
            var descPtr = NativeMethods.VixDiskLib_GetErrorText(result, null);
            string errorDescription = Marshal.PtrToStringAnsi(descPtr);
            if (descPtr != IntPtr.Zero)
            {
                NativeMethods.VixDiskLib_FreeErrorText(descPtr);
            }
            _logger.Error("Unable to prepare for access VDDK API reported error {0}: {1}",  error, errorDescription);
            return false;
        }

        /// <summary>
        /// This call indicates that the client wishes to unlock an earlier locked virtual machine.
        /// </summary>
        /// <param name="connectParameters">Connect parameters from a previous Connect call</param>
        /// <param name="machineName">Machine name</param>
        public void EndAccess(ConnectParameters connectParameters, string machineName)
        {
            var result = NativeMethods.VixDiskLib_EndAccess(ref connectParameters, machineName);
            ThrowIfError(result);
        }

        /// <summary>
        /// Returns connection transport type
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous open call</param>
        /// <returns>Connection transport type</returns>
        public string GetTransportMode(IntPtr diskHandle)
        {
            var modeAsIntPtr = NativeMethods.VixDiskLib_GetTransportMode(diskHandle);
            return Marshal.PtrToStringAnsi(modeAsIntPtr);
        }

        /// <summary>
        /// Closes the disk specified by the disk Handle.
        /// </summary>
        /// <param name="connectionHandle">Connection Handle from a previous Connect call</param>
        public void Disconnect(IntPtr connectionHandle)
        {
            var result = NativeMethods.VixDiskLib_Disconnect(connectionHandle);
            ThrowIfError(result);
        }

        /// <summary>
        /// VDDK cleanup hook
        /// </summary>
        /// <param name="connectParameters">Structure contains all of the parameters required to connect to a VMware ESX/Server</param>
        /// <param name="shouldLog">should it log result?</param>
        public VixError Cleanup(ConnectParameters connectParameters, bool shouldLog)
        {
            uint numCleanedUp = 0;
            uint numRemaining = 0;
            // VmxSpec is cleared so cleanup applies to the whole connection rather than a single
            // machine.
            connectParameters.VmxSpec = null;
            var result = NativeMethods.VixDiskLib_Cleanup(ref connectParameters, ref numCleanedUp, ref numRemaining);
            if (shouldLog)
            {
                _logger.Debug("Cleanup called.  VMs cleaned up: {0}  VMs remaining: {1}  Error code: {2}", numCleanedUp, numRemaining, result);
            }
            // The error code is returned, not thrown, so callers can run cleanup on a best-effort
            // basis.
            return result;
        }

        /// <summary>
        /// Closes a virtual disk and releases all resources associated with it.
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous VixDiskLib_Open call</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        public void Close(IntPtr diskHandle, bool handleProcessCorruptedStateExceptions)
        {
            // Close takes the same lock as Open but cannot be cancelled, so a started close always
            // runs.
            SynchronizeOpenCloseOperations(() => CloseDisk(diskHandle, handleProcessCorruptedStateExceptions), CancellationToken.None);
        }

        /// <summary>
        /// Checks if allocated VDDK_LAST_ERROR error block is null and throw exception for it.
        /// </summary>
        /// <param name="error">VDDK_LAST_ERROR error block</param>
        internal static void ThrowIfError(VixError error)
        {
            if (error != VixError.VIX_OK)
            {
                string errorDescription = error.ToString();
                // Falls back to the enum name when the library has no text; the native text is
                // freed after copying.
                var descPtr = NativeMethods.VixDiskLib_GetErrorText(error, null);
                if (descPtr != IntPtr.Zero)
                {
                    errorDescription = Marshal.PtrToStringAnsi(descPtr);
                    NativeMethods.VixDiskLib_FreeErrorText(descPtr);
                }
                _logger.Debug("VDDK API reported error {0}: {1}", error, errorDescription);
                throw new VddkApiException(error, errorDescription);
            }
        }

        internal static string ListTransportModes()
        {
            var modes = NativeMethods.VixDiskLib_ListTransportModes();
            return Marshal.PtrToStringAnsi(modes);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        private void SynchronizeOpenCloseOperations(Action diskOperation, CancellationToken cancellationToken)
        {
            // Checked twice: before waiting for the lock and again once it is held, so a cancel
            // raised while queued skips the operation.
            cancellationToken.ThrowIfCancellationRequested();
            lock (_openCloseLock)
            {
                cancellationToken.ThrowIfCancellationRequested();
                diskOperation();
            }
        }

        /// <summary>
        /// Opens a virtual disk for I/O operations using handle on an existing virtual disk.
        /// </summary>
        /// <param name="connectionHandle">Connection Handle from a previous VixDiskLib_Connect call</param>
        /// <param name="path">Virtual Disk Path</param>
        /// <param name="openFlags">Open Flags</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        /// <returns>A disk handle</returns>
        private static IntPtr OpenDisk(IntPtr connectionHandle, string path, OpenFlags openFlags, bool handleProcessCorruptedStateExceptions)
        {
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            _logger.Debug("Opening disk '{0}' with flags {1} using {2} connection handle", path, openFlags, connectionHandle);
            IntPtr diskHandle = IntPtr.Zero;
            // The disk handle is written by the native call inside the lambda and stays zero if
            // the open fails.
            var errorCode = QueryUnsafe(() => NativeMethods.VixDiskLib_Open(connectionHandle, path, openFlags, ref diskHandle), handleProcessCorruptedStateExceptions);
            ThrowIfError(errorCode);

            stopWatch.Stop();
            _logger.Debug("Opened disk '{0}' in {1} sec. Disk handle is '{2}'", path, stopWatch.Elapsed.TotalSeconds, diskHandle);
            return diskHandle;
        }

        /// <summary>
        /// Close virtual disk.
        /// </summary>
        /// <param name="diskHandle">Disk Handle from a previous VixDiskLib_Open call</param>
        /// <param name="handleProcessCorruptedStateExceptions">Will the method throw VddkApiProcessCorruptedStateException wrapper for SEHException</param>
        private static void CloseDisk(IntPtr diskHandle, bool handleProcessCorruptedStateExceptions)
        {
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();
            _logger.Debug("Closing virtual disk with handle: '{0}'", diskHandle);

            ThrowIfError(QueryUnsafe(() => NativeMethods.VixDiskLib_Close(diskHandle), handleProcessCorruptedStateExceptions));

            stopWatch.Stop();
            _logger.Debug("Closed disk handle '{0}' in {1} sec.", diskHandle, stopWatch.Elapsed.TotalSeconds);
        }

        // ReSharper disable once InconsistentNaming
        private static TimeSpan GetVddkApiInitializationTimeout()
        {
            try
            {
                string vddkApiInitializationTimeoutMinutes = ConfigurationManager.AppSettings[VddkApiInitializationTimeout];
                uint timeout;
                // A missing or unparsable setting, including a negative value, falls back to the
                // 5-minute default.
                if (uint.TryParse(vddkApiInitializationTimeoutMinutes, out timeout))
                {
                    return TimeSpan.FromMinutes(timeout);
                }
            }
            catch (ConfigurationErrorsException e)
            {
                _logger.DebugException(e, "Failed to read VDDK API initialization timeout from a configuration file. Using the default value: {0} minute(s)", DefaultInitializationTimeoutMinutes);
            }
            return TimeSpan.FromMinutes(DefaultInitializationTimeoutMinutes);
        }

        /// <summary>
        /// Without this attribute the runtime would not let the catch below see access violations
        /// from native code.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static T QueryUnsafe<T>(Func<T> func, bool handleProcessCorruptedStateExceptions)
        {
            try
            {
                return func();
            }
            catch (AccessViolationException ex)
            {
                if (handleProcessCorruptedStateExceptions)
                {
                    // With the flag set, a native access violation becomes a typed exception with
                    // its message only; otherwise it is rethrown as is.
                    throw new VddkApiProcessCorruptedStateException(ex.Message);
                }
                throw;
            }
        }
    }
}
#pragma warning restore 618
