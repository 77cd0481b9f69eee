/*
 * Wraps one process-wide native virtual disk library behind instance methods. Connecting and the
 * access-preparation calls first run EnsureInitialized, which under a static lock calls InitEx
 * with logging callbacks and this instance's library directory, then sets a shared flag. Open,
 * Read, Write, GetDiskInfo and GetTransportMode do not initialize; they work on raw handles taken
 * from an earlier connection or disk. Connection and disk objects get callbacks into the native
 * layer for disconnect, cleanup and close. Exit clears the flag, so the next connecting call
 * initializes again.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Common.VddkApi.Implementation.Resources;
using Replay.Logging;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// The virtual disk library on connection and disk objects. The native library is initialized once per
    /// process, on the first connection, and again after <see cref="Exit"/>; all instances share it.
    /// </summary>
    public sealed class VddkApiManaged : IVddkApi
    {
        /// <summary>
        /// Application setting that names the directory the virtual disk library is installed in.
        /// </summary>
        public const string VddkLibraryDirectorySetting = "VddkLibraryDirectory";

        /// <summary>
        /// Used by the three callbacks given to InitEx, which forward native messages at debug,
        /// warning and error level with a "VDDK:" prefix.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Guards both the flag and the InitEx and Exit calls, so initialization and exit never run
        /// at the same time.
        /// </summary>
        private static readonly object _initializationLock = new object();
        private static readonly IVddkApiNative _native = new VddkApiNative();
        /// <summary>
        /// Set only after InitEx returns; if InitEx throws, it stays false and the next call tries
        /// again.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Read only by EnsureInitialized, so the directory of whichever instance initializes first
        /// is used until Exit.
        /// </summary>
        private readonly string _libDir;

        public VddkApiManaged()
            : this(GetDefaultLibraryDirectory())
        {
        }

        public VddkApiManaged(string libDir)
        {
            _libDir = libDir;
        }

        public IVddkConnection Connect(ConnectParameters connectParameters)
        {
            EnsureInitialized();
            var handle = _native.Connect(connectParameters);
            return CreateConnection(connectParameters, handle);
        }

        public IVddkConnection ConnectEx(ConnectParameters connectParameters, bool readOnly, string snapshotRef, string transportModes)
        {
            EnsureInitialized();
            var handle = _native.ConnectEx(connectParameters, readOnly, snapshotRef, transportModes);
            return CreateConnection(connectParameters, handle);
        }

        public IVddkDiskHandle Open(IVddkConnection connection, string path, OpenFlags openFlags, CancellationToken cancellationToken)
        {
            IntPtr handle;
            try
            {
                // Both exception kinds become VddkApiOpenFailedException. The corrupted-state case
                // is checked first and gets a localized message; the others keep the native
                // message.
                handle = _native.Open(connection.RawHandle, path, openFlags, cancellationToken, true);
            }
            catch (VddkApiProcessCorruptedStateException e)
            {
                throw new VddkApiOpenFailedException(VddkApiImplementationLocalization.DiskOpenFailedWithAccessViolationExceptionString, e);
            }
            catch (VddkApiException e)
            {
                throw new VddkApiOpenFailedException(e.Message, e);
            }

            // CloseDisk is the close callback, so closing the disk goes through this instance's
            // exception translation.
            return new VddkDiskHandle(path, handle, CloseDisk);
        }

        public void Read(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer)
        {
            _native.Read(diskHandle.RawHandle, startSector, numberOfSectors, buffer, true);
        }

        public void Write(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, IBuffer<byte> buffer)
        {
            _native.Write(diskHandle.RawHandle, startSector, numberOfSectors, buffer, true);
        }

        public DiskInfo GetDiskInfo(IVddkDiskHandle diskHandle)
        {
            return _native.GetDiskInfo(diskHandle.RawHandle);
        }

        public string GetTransportMode(IVddkDiskHandle diskHandle)
        {
            return _native.GetTransportMode(diskHandle.RawHandle);
        }

        /// <summary>
        /// Only AccessViolationException is translated here; other exceptions reach the caller
        /// unchanged.
        /// </summary>
        public bool TryPrepareForAccess(ConnectParameters connectParameters, string machineName)
        {
            EnsureInitialized();
            try
            {
                return _native.TryPrepareForAccess(connectParameters, machineName);
            }
            catch (AccessViolationException e)
            {
                throw new VddkApiOperationFailedException(VddkApiImplementationLocalization.PrepareForAccessFailedWithAccessViolationExceptionString, e);
            }
        }

        public void EndAccess(ConnectParameters connectParameters, string machineName)
        {
            EnsureInitialized();
            _native.EndAccess(connectParameters, machineName);
        }

        public VixError Cleanup(ConnectParameters connectParameters)
        {
            EnsureInitialized();
            return _native.Cleanup(connectParameters, true);
        }

        /// <summary>
        /// Does nothing when the library is not initialized, so calling it twice is harmless.
        /// </summary>
        public void Exit()
        {
            lock (_initializationLock)
            {
                if (_initialized)
                {
                    _native.Exit();
                    _initialized = false;
                }
            }
        }

        public void Dispose()
        {
            // The native library is shared by the process; connections and disks close their own handles.
        }

        private static string GetDefaultLibraryDirectory()
        {
            // An unset or blank setting falls back to a "vddk" folder under the application base
            // directory; for example, a base of C:\app\ gives C:\app\vddk.
            var configured = ConfigurationManager.AppSettings[VddkLibraryDirectorySetting];
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vddk")
                : configured;
        }

        private void EnsureInitialized()
        {
            lock (_initializationLock)
            {
                if (!_initialized)
                {
                    // Runs inside the lock, so concurrent first calls wait here, and only one of
                    // them calls InitEx.
                    _native.InitEx(
                        message => _logger.Debug("VDDK: {0}", message),
                        message => _logger.Warn("VDDK: {0}", message),
                        message => _logger.Error("VDDK: {0}", message),
                        _libDir,
                        null);
                    _initialized = true;
                }
            }
        }

        private IVddkConnection CreateConnection(ConnectParameters connectParameters, IntPtr handle)
        {
            // A remote connection cleans up what it left on the server once it is closed.
            var isRemote = !string.IsNullOrEmpty(connectParameters.ServerName);
            // Disconnect receives the connection object, and cleanup reuses the captured
            // connectParameters together with the disposing flag the connection supplies.
            return new VddkConnection(
                connectParameters,
                handle,
                this,
                isRemote,
                connection => _native.Disconnect(connection),
                disposing => _native.Cleanup(connectParameters, disposing));
        }

        private void CloseDisk(IntPtr diskHandle)
        {
            try
            {
                // Only the corrupted-state exception is rethrown as an operation failure; other
                // exceptions from Close propagate as they are.
                _native.Close(diskHandle, true);
            }
            catch (VddkApiProcessCorruptedStateException e)
            {
                throw new VddkApiOperationFailedException(VddkApiImplementationLocalization.DiskCloseFailedWithAccessViolationExceptionString, e);
            }
        }
    }
}
