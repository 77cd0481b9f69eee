/*
 * Tests the custom marshalers that copy strings and string arrays into native UTF-8 memory and
 * back. Native blocks from MarshalManagedToNative are freed with CleanUpNativeData in finally
 * blocks. Null maps to IntPtr.Zero both ways, an empty array marshals to IntPtr.Zero, and
 * IntPtr.Zero reads back as an empty array.
 */
using System;
using System.Runtime.InteropServices;
using Replay.Common.VddkApi.Implementation;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class VddkMarshalerTests
    {
        [Fact]
        public void Utf8MarshalerRoundTripsNonAsciiText()
        {
            var marshaler = Utf8Marshaler.GetInstance(string.Empty);
            // The path contains "é" and "€" so that multi-byte encoding is exercised, not just
            // ASCII.
            var native = marshaler.MarshalManagedToNative("[datastore é] vm/disk€.vmdk");
            try
            {
                Assert.Equal("[datastore é] vm/disk€.vmdk", marshaler.MarshalNativeToManaged(native));
                // "é" and "€" take 2 and 3 bytes; the terminator follows the last byte.
                Assert.Equal(0, Marshal.ReadByte(native, "[datastore é] vm/disk€.vmdk".Length + 3));
            }
            finally
            {
                marshaler.CleanUpNativeData(native);
            }
        }

        [Fact]
        public void Utf8MarshalerMapsNullBothWays()
        {
            var marshaler = Utf8Marshaler.GetInstance(string.Empty);
            Assert.Equal(IntPtr.Zero, marshaler.MarshalManagedToNative(null));
            Assert.Null(marshaler.MarshalNativeToManaged(IntPtr.Zero));
            // Given a zero pointer and length 0, PtrToUtf8String returns an empty string rather
            // than null.
            Assert.Equal(string.Empty, Utf8Marshaler.PtrToUtf8String(IntPtr.Zero, 0));
        }

        [Fact]
        public void Utf8ArrayMarshalerRoundTripsAndTreatsEmptyAsNull()
        {
            var marshaler = Utf8ArrayMarshaler.GetInstance(string.Empty);
            // The last entry carries "€" so each array element gets the same UTF-8 handling as a
            // single string.
            var native = marshaler.MarshalManagedToNative(new[] { "san", "hotadd", "nbdssl€" });
            try
            {
                Assert.Equal(new[] { "san", "hotadd", "nbdssl€" }, (string[])marshaler.MarshalNativeToManaged(native));
            }
            finally
            {
                marshaler.CleanUpNativeData(native);
            }

            // An empty array gives IntPtr.Zero, and IntPtr.Zero reads back as an empty array, not
            // null.
            Assert.Equal(IntPtr.Zero, marshaler.MarshalManagedToNative(new string[0]));
            Assert.Empty((string[])marshaler.MarshalNativeToManaged(IntPtr.Zero));
        }
    }
}
