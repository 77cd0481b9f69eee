/*
 * Converts between managed string arrays and native blocks of pointers, one per UTF-8 string,
 * ended by a zero pointer, and hands each element to the held single-string marshaler. Going to
 * native, it allocates the pointer block and each string with CoTaskMem. Going back, it counts
 * slots up to the zero terminator and converts that many. Native cleanup walks the same
 * terminator-counted slots, freeing each string before the block itself.
 */
using System;
using System.Runtime.InteropServices;
#pragma warning disable 618
namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// Marshaler for null-terminated UTF8-encoded string array
    /// </summary>
    public class Utf8ArrayMarshaler : ICustomMarshaler
    {
        /// <summary>
        /// Per-element converter, which GetInstance sets to the Utf8Marshaler instance.
        /// </summary>
        private readonly ICustomMarshaler _stringMarshaler;

        private static ICustomMarshaler _staticInstance;

        private Utf8ArrayMarshaler(ICustomMarshaler stringMarshaler)
        {
            _stringMarshaler = stringMarshaler;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public object MarshalNativeToManaged(IntPtr nativeData)
        {
            if (nativeData == IntPtr.Zero)
            {
                // A zero pointer yields an empty array rather than null.
                return new string[0];
            }
            var length = GetLength(nativeData);
            var outputStrArray = new string[length];
            var counter = 0;
            // The captured counter advances in step with ApplyForEachElement's index order, so
            // element i lands in slot i.
            ApplyForEachElement(nativeData, length, element => outputStrArray[counter++] = (string)_stringMarshaler.MarshalNativeToManaged(element));
            return outputStrArray;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public IntPtr MarshalManagedToNative(object managedObj)
        {
            var strList = managedObj as string[];
            if (strList == null || strList.Length == 0)
            {
                return IntPtr.Zero;
            }
            int count = strList.Length;
            // +1 - array zero termination
            IntPtr result = Marshal.AllocCoTaskMem((IntPtr.Size * (count + 1)));
            for (int i = 0; i < count; i++)
            {
                // A null entry becomes a zero pointer, so counting up to the terminator on the way
                // back treats the array as ending at that slot.
                Marshal.WriteIntPtr(result, i * IntPtr.Size, _stringMarshaler.MarshalManagedToNative(strList[i]));
            }
            Marshal.WriteIntPtr(result, count * IntPtr.Size, IntPtr.Zero);
            return result;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public void CleanUpNativeData(IntPtr nativeData)
        {
            if (nativeData == IntPtr.Zero)
            {
                return;
            }
            // Each counted element is freed with FreeCoTaskMem, the same allocator the string
            // marshaler uses, before the pointer block is freed.
            ApplyForEachElement(nativeData, GetLength(nativeData), Marshal.FreeCoTaskMem);
            Marshal.FreeCoTaskMem(nativeData);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#", Justification = "Othwise it violates the coding rules.")]
        public void CleanUpManagedData(object managedObj)
        {
            /* do nothing */
        }

        public int GetNativeDataSize()
        {
            // -1 tells the runtime the marshaled type is not a value type of fixed size.
            return -1;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "cookie", Justification = "interface requrement.")]
        public static ICustomMarshaler GetInstance(String cookie)
        {
            // The first call creates and caches the instance; the cookie is not used.
            return _staticInstance ?? (_staticInstance = new Utf8ArrayMarshaler(Utf8Marshaler.GetInstance(string.Empty)));
        }
        private static void ApplyForEachElement(IntPtr nativeData, int length, Action<IntPtr> action)
        {
            for (int i = 0; i < length; ++i)
            {
                action(Marshal.ReadIntPtr(nativeData, i * IntPtr.Size));
            }
        }

        private static int GetLength(IntPtr nativeData)
        {
            var length = 0;
            // Returns the index of the first zero slot; a 64-bit block with pointers at offsets 0
            // and 8 and a zero at 16 gives 2.
            while (Marshal.ReadIntPtr(nativeData, length * IntPtr.Size) != IntPtr.Zero)
            {
                length++;
            }
            return length;
        }
    }
}
#pragma warning restore 618
