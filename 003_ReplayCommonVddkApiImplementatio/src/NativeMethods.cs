/*
 * Declares the native entry points this library calls: vixDiskLib.dll functions, plus kernel32's
 * LoadLibrary. Most functions return a VixError status, and their results come back through ref or
 * pointer parameters. Opaque IntPtr handles flow from one call to the next: Connect or ConnectEx
 * fills a connection, Open takes that connection and fills a disk handle, and Read, Write, GetInfo
 * and the metadata calls take the disk handle. Paths, keys and some other strings go through the
 * Utf8Marshaler custom marshaler. Strings left to the default marshal as ANSI with
 * ThrowOnUnmappableChar, so a character with no ANSI mapping throws instead of being silently
 * replaced.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// Pinvoke declarations for VDDK APIs
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The bool result is marshaled as a single byte. The runtime hands native code a function
        /// pointer for the delegate that is valid only while the delegate object stays reachable,
        /// so a caller must keep it alive until the Create, CreateChild or Clone call that received
        /// it returns.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool ProgressCallbackDelegate(
            IntPtr progressCallbackData,
            int percentComplete);

        /// <summary>
        /// With CharSet.Unicode and no ExactSpelling, the runtime binds to LoadLibraryW. A zero
        /// result means failure, and SetLastError lets Marshal.GetLastWin32Error report why.
        /// Loading vixDiskLib.dll from an explicit path first lets later imports by that bare
        /// module name resolve to the already loaded module.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// The three log arguments are raw native function pointers, not delegates, so any callback
        /// behind them is the caller's to keep alive. libDir and configFilePath are sent as UTF-8.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_InitEx", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_InitEx(
            uint majorVersion,
            uint minorVersion,
            IntPtr logInfo,
            IntPtr logWarn,
            IntPtr logPanic,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String libDir,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String configFilePath);

        /// <summary>
        /// Returns no status, so a failure here cannot be observed.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_Exit", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void VixDiskLib_Exit();

#pragma warning disable 1591

        /// <summary>
        /// Returns a native pointer rather than a string, so the marshaler neither copies nor frees
        /// it. Read the text, then release it with VixDiskLib_FreeErrorText.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_GetErrorText", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr VixDiskLib_GetErrorText(
            VixError errorCode,
            [MarshalAs(UnmanagedType.LPStr)] String locale);

        /// <summary>
        /// Takes the pointer returned by VixDiskLib_GetErrorText.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_FreeErrorText", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void VixDiskLib_FreeErrorText(IntPtr errorMessage);

        /// <summary>
        /// The two counts are written back through the ref arguments.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Cleanup", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Cleanup(
            ref ConnectParameters parameters,
            ref uint numVmsCleanedUp,
            ref uint numVmsRemaining);

        /// <summary>
        /// readOnly travels as one byte (U1). snapshotRef and transportModes use the ANSI default
        /// rather than UTF-8. The resulting connection is written into the ref argument.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ConnectEx", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_ConnectEx(
            ref ConnectParameters parameters,
            [MarshalAs(UnmanagedType.U1)] bool readOnly, 
            String snapshotRef,
            String transportModes,
            ref IntPtr connection);

        /// <summary>
        /// Same output pattern as ConnectEx, but with no read-only flag, snapshot or transport
        /// list.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Connect", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Connect(
            ref ConnectParameters parameters,
            ref IntPtr connection);

        /// <summary>
        /// Takes the connection by value; callers should stop using the IntPtr after this returns.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Disconnect", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Disconnect(
            IntPtr connection);

        /// <summary>
        /// progressCallbackData is passed through untouched as the callback's first argument.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Create", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Create(
            IntPtr connection,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String path,
            ref CreateParameters createParameters,
            ProgressCallbackDelegate progressCallback,
            IntPtr progressCallbackData);

        /// <summary>
        /// The parent is a disk handle from VixDiskLib_Open, not a connection.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_CreateChild", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_CreateChild(
            IntPtr diskHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String path,
            DiskType diskType,
            ProgressCallbackDelegate progressCallback,
            IntPtr progressCallbackData);

        /// <summary>
        /// The opened disk handle is written into the ref argument; this is the raw value the disk
        /// handle wrapper later passes to its close action.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Open", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Open(
            IntPtr connection,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String path,
            OpenFlags openFlags,
            ref IntPtr diskHandle);

        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Close", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Close(
            IntPtr diskHandle);

        /// <summary>
        /// Addresses the disk by path through a connection, not through an open disk handle.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_Unlink", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Unlink(
            IntPtr connection,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String path);

        /// <summary>
        /// bufferLength and requiredLength are pointer-sized (SysInt). requiredLength comes back by
        /// reference, so a caller can size keysBuffer from it and call again.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_GetMetadataKeys", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_GetMetadataKeys(
            IntPtr diskHandle,
            IntPtr keysBuffer,
            [MarshalAs(UnmanagedType.SysInt)] IntPtr bufferLength,
            [MarshalAs(UnmanagedType.SysInt)] ref IntPtr requiredLength);

        /// <summary>
        /// Uses the same buffer and required-length pattern as VixDiskLib_GetMetadataKeys, for the
        /// value of one UTF-8 key.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_ReadMetadata", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_ReadMetadata(
            IntPtr diskHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String key,
            IntPtr buffer,
            [MarshalAs(UnmanagedType.SysInt)] IntPtr bufferLength,
            [MarshalAs(UnmanagedType.SysInt)] ref IntPtr requiredLength);

        /// <summary>
        /// Both key and value are sent as UTF-8, so no buffer sizing is needed for writes.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_WriteMetadata", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_WriteMetadata(
            IntPtr diskHandle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String key,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String value);

        /// <summary>
        /// Both arguments are disk handles from VixDiskLib_Open.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_Attach", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Attach(
            IntPtr parentDiskHandle,
            IntPtr childDiskHandle);

        /// <summary>
        /// The buffer is a raw pointer, so the caller must pin memory that holds numSectors whole
        /// sectors starting at startSector. Nothing on the managed side checks its size.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_Read", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern unsafe VixError VixDiskLib_Read(
            IntPtr diskHandle,
            UInt64 startSector,
            UInt64 numSectors,
            byte* buffer);

        /// <summary>
        /// Same buffer contract as VixDiskLib_Read, with data flowing out of the buffer.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_Write", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern unsafe VixError VixDiskLib_Write(
            IntPtr diskHandle,
            UInt64 startSector,
            UInt64 numSectors,
            byte* buffer);

        /// <summary>
        /// infoPtr receives a natively allocated structure that the caller must marshal out and
        /// then hand to VixDiskLib_FreeInfo.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_GetInfo", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_GetInfo(
            IntPtr diskHandle,
            ref IntPtr infoPtr);

        /// <summary>
        /// Takes the pointer produced by VixDiskLib_GetInfo.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_FreeInfo", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_FreeInfo(
            IntPtr infoPtr);

        /// <summary>
        /// Pair it with VixDiskLib_EndAccess, using the same parameters and machineName.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_PrepareForAccess", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_PrepareForAccess(
            ref ConnectParameters parameters, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String machineName);

        /// <summary>
        /// Matches an earlier VixDiskLib_PrepareForAccess for the same machineName.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint="VixDiskLib_EndAccess", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_EndAccess(
            ref ConnectParameters parameters, 
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String machineName);

        /// <summary>
        /// Returns a pointer to native text rather than a string, so the marshaler does not take
        /// ownership of or free it.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_GetTransportMode", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr VixDiskLib_GetTransportMode(IntPtr diskHandle);

        /// <summary>
        /// Like VixDiskLib_GetTransportMode, the result is a raw pointer that callers convert
        /// themselves.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_ListTransportModes", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr VixDiskLib_ListTransportModes();

        /// <summary>
        /// overwrite is marshaled as a four-byte Win32 BOOL, unlike the one-byte readOnly in
        /// ConnectEx. The destination and source names are UTF-8, and each resolves through its own
        /// connection handle.
        /// </summary>
        [DllImport("vixDiskLib.dll", EntryPoint = "VixDiskLib_Clone", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern VixError VixDiskLib_Clone(
            IntPtr desctinationConnection,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String destinationDiskFileName,
            IntPtr localConnection,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Replay.Common.VddkApi.Implementation.Utf8Marshaler")] String sourceDiskFileName,
            ref CreateParameters createParameters,
            ProgressCallbackDelegate progressCallback,
            IntPtr progressCallbackData,
            [MarshalAs(UnmanagedType.Bool)] bool overwrite);

#pragma warning restore 1591
    }
}
