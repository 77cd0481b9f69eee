/*
 * Gives a native virtual disk library three C-callable log callbacks (info, warn and panic), each
 * of which turns a printf-style format and its argument list into one managed string for whatever
 * logger is currently set. The Get...Thunk methods hand out pointers to three static delegates. A
 * thunk reads its logger field on every call, so a logger may be set before or after the pointer
 * reaches native code, and messages that arrive while none is set are dropped. Formatting goes
 * through the C runtime's vsnprintf, picked by platform.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Replay.Common.VddkApi.NativeWrapper
{
    /// <summary>
    /// Native logging entry points for the virtual disk library: each thunk formats the library's
    /// printf-style message with its argument list and passes the text to the managed logger set for it.
    /// </summary>
    public static class LogFuncWrapper
    {
        /// <summary>
        /// Cdecl matches the C caller. Both arguments are raw pointers: the format is a C string,
        /// and args is the native argument list, which is passed untouched to vsnprintf.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NativeLogFunc(IntPtr format, IntPtr args);

        // The delegates stay referenced here for the life of the process, since native code keeps their pointers.
        private static readonly NativeLogFunc _infoThunk = (format, args) => Log(_infoLogger, format, args);
        private static readonly NativeLogFunc _warnThunk = (format, args) => Log(_warnLogger, format, args);
        private static readonly NativeLogFunc _panicThunk = (format, args) => Log(_panicLogger, format, args);

        private static Action<string> _infoLogger;
        private static Action<string> _warnLogger;
        private static Action<string> _panicLogger;

        /// <summary>
        /// A new logger takes effect on the next message, and passing null turns that level off.
        /// </summary>
        public static void SetInfoLogger(Action<string> logger)
        {
            _infoLogger = logger;
        }

        public static void SetWarnLogger(Action<string> logger)
        {
            _warnLogger = logger;
        }

        public static void SetPanicLogger(Action<string> logger)
        {
            _panicLogger = logger;
        }

        public static unsafe void* GetInfoLoggerThunk()
        {
            return Marshal.GetFunctionPointerForDelegate(_infoThunk).ToPointer();
        }

        public static unsafe void* GetWarnLoggerThunk()
        {
            return Marshal.GetFunctionPointerForDelegate(_warnThunk).ToPointer();
        }

        public static unsafe void* GetPanicLoggerThunk()
        {
            return Marshal.GetFunctionPointerForDelegate(_panicThunk).ToPointer();
        }

        private static void Log(Action<string> logger, IntPtr format, IntPtr args)
        {
            // A null format is dropped as well, so neither formatter ever sees it.
            if (logger == null || format == IntPtr.Zero)
            {
                return;
            }

            try
            {
                logger(Format(format, args).TrimEnd('\r', '\n'));
            }
            catch (Exception)
            {
                // An exception must never unwind into the native library.
            }
        }

        private static string Format(IntPtr format, IntPtr args)
        {
            try
            {
                // The capacity is passed as the size limit, so only about 4096 characters of a
                // message are written and longer text is cut.
                var buffer = new StringBuilder(4096);
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    WindowsVsnprintf(buffer, (UIntPtr)buffer.Capacity, format, args);
                }
                else
                {
                    LibcVsnprintf(buffer, (UIntPtr)buffer.Capacity, format, args);
                }
                return buffer.ToString();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // When the C runtime cannot be loaded, the raw format is logged with its
                // placeholders left unfilled.
                return Marshal.PtrToStringAnsi(format);
            }
        }

        [DllImport("msvcrt.dll", EntryPoint = "_vsnprintf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int WindowsVsnprintf(StringBuilder buffer, UIntPtr count, IntPtr format, IntPtr args);

        [DllImport("libc", EntryPoint = "vsnprintf", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LibcVsnprintf(StringBuilder buffer, UIntPtr count, IntPtr format, IntPtr args);
    }
}
