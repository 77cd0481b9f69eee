namespace Replay.Common.Implementation.Win32Api.NativeTypeExtensions
{
    using System;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Helpers for native Windows types.
    /// </summary>
    public static class FileTimeExtensions
    {
        /// <summary>
        /// Turns a FILETIME (100-nanosecond intervals since 1601, UTC) into a UTC DateTime.
        /// </summary>
        public static DateTime ToDateTimeUtc(this ComTypes.FILETIME fileTime)
        {
            var ticks = ((long)(uint)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime;
            return DateTime.FromFileTimeUtc(ticks);
        }
    }
}
