/*
 * Converts single managed strings to and from zero-terminated UTF-8 bytes in CoTaskMem. The array
 * marshaler uses it for each element, and VddkApiNative uses the static PtrToUtf8String to decode
 * metadata buffers whose length it already knows.
 */
using System;
using System.Runtime.InteropServices;
#pragma warning disable 618

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// Marshaler for null-terminated UTF8-encoded string
    /// </summary>
    public class Utf8Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// Cached by GetInstance; the marshaler keeps no per-call state, so one instance serves
        /// every call.
        /// </summary>
        private static Utf8Marshaler _staticInstance;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it's violation of coding rules.")]
        public object MarshalNativeToManaged(IntPtr nativeData)
        {
            /* This works. May not be optimal because of double iteration to get string size and copying data to managed struct */
            if (nativeData == IntPtr.Zero)
            {
                // A zero pointer maps to null, unlike the array marshaler, which returns an empty
                // array.
                return null;
            }
            var length = 0;
            // Scans byte by byte for the zero terminator; the count leaves it out, so "abc" gives
            // 3.
            while (Marshal.ReadByte(nativeData, length) != 0)
            {
                ++length;
            }
            return PtrToUtf8String(nativeData, length);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public IntPtr MarshalManagedToNative(object managedObj)
        {
            var managedStr = managedObj as string;
            if (managedStr == null)
            {
                return IntPtr.Zero;
            }
            var bytes = System.Text.Encoding.UTF8.GetBytes(managedStr);
            // The block is one byte longer than the encoded text to hold the terminator; "é"
            // encodes to 2 bytes, so the block is 3 bytes.
            var memBlock = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, memBlock, bytes.Length);
            Marshal.WriteByte(memBlock + bytes.Length, 0x00);
            return memBlock;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public void CleanUpNativeData(IntPtr nativeData)
        {
            // The pointer must come from CoTaskMem, as allocated by MarshalManagedToNative.
            Marshal.FreeCoTaskMem(nativeData);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public void CleanUpManagedData(object managedObj)
        {
            /* do nothing */
        }

        public int GetNativeDataSize()
        {
            return -1;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "cookie", Justification = "interface requrement.")]
        public static ICustomMarshaler GetInstance(String cookie)
        {
            // The cookie is ignored; the first call creates and caches the instance.
            return _staticInstance ?? (_staticInstance = new Utf8Marshaler());
        }

        /// <summary>
        /// Copies exactly length bytes and decodes them as UTF-8 without looking for a terminator,
        /// so callers pass the count without it; VddkApiNative does this by subtracting one from
        /// the reported buffer size.
        /// </summary>
        public static string PtrToUtf8String(IntPtr nativeData, int length)
        {
            // A zero or negative length returns an empty string without reading native memory.
            if (length <= 0)
            {
                return String.Empty;
            }
            var buffer = new byte[length];
            Marshal.Copy(nativeData, buffer, 0, length);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
    }
}
#pragma warning restore 618
