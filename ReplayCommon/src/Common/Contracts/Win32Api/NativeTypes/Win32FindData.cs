/*
 * Sequential Unicode layout of WIN32_FIND_DATA, so the native find calls can be marshalled
 * straight into it. The field order must match the native structure.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    using System;
    using System.Runtime.InteropServices;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// The WIN32_FIND_DATA structure: what FindFirstFile and FindNextFile tell of a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Win32FindData
    {
        public uint FileAttributes;

        public ComTypes.FILETIME CreationTime;

        public ComTypes.FILETIME LastAccessTime;

        public ComTypes.FILETIME LastWriteTime;

        /// <summary>
        /// The size is FileSizeHigh * 2^32 + FileSizeLow. For example, high 1 and low 0 make
        /// 4,294,967,296 bytes.
        /// </summary>
        public uint FileSizeHigh;

        public uint FileSizeLow;

        public uint Reserved0;

        public uint Reserved1;

        /// <summary>
        /// An inline MAX_PATH buffer, as in the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }
}
