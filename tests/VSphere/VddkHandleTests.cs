/*
 * Tests the disposable wrappers around native VDDK disk and connection handles, passing delegates
 * in place of the native close and cleanup calls so the tests can record them. A disk handle
 * closes at most once and zeroes its raw handle even when closing throws. A connection closes and
 * then runs cleanup with the disposing flag only when built with the flag set.
 */
using System;
using System.Collections.Generic;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Common.VddkApi.Implementation;
using Xunit;

namespace Replay.Core.Tests.VSphere
{
    public class VddkHandleTests
    {
        [Fact]
        public void DiskHandleClosesItsHandleOnceAndNamesItsFile()
        {
            var closed = new List<IntPtr>();
            // ToString names the file, not the pointer value.
            var handle = new VddkDiskHandle("disk1.vmdk", new IntPtr(0x1A2B), closed.Add);

            Assert.Equal("[VMDK 'disk1.vmdk']", handle.ToString());
            handle.Dispose();
            // The second Dispose must not call the close delegate again.
            handle.Dispose();

            Assert.Equal(new[] { new IntPtr(0x1A2B) }, closed);
            Assert.Equal(IntPtr.Zero, handle.RawHandle);
        }

        [Fact]
        public void HandleIsZeroedEvenWhenClosingThrows()
        {
            var calls = 0;
            var handle = new VddkDiskHandle("disk1.vmdk", new IntPtr(7), h => { calls++; throw new InvalidOperationException("close failed"); });

            // The close delegate's exception propagates out of Dispose, yet the handle is already
            // zeroed, so the next Dispose does not call close and calls stays at 1.
            Assert.Throws<InvalidOperationException>(() => handle.Dispose());
            handle.Dispose();

            Assert.Equal(1, calls);
            Assert.Equal(IntPtr.Zero, handle.RawHandle);
        }

        [Fact]
        public void ConnectionCleansUpAfterClosingOnlyWhenAskedTo()
        {
            var events = new List<string>();
            var parameters = new ConnectParameters { ServerName = "esx01", VmxSpec = "moref=vm-42" };
            // ToString below prints the raw handle in hex, giving "0x10".
            var connection = new VddkConnection(parameters, new IntPtr(0x10), null, true, h => events.Add("close"), disposing => events.Add("cleanup " + disposing));

            Assert.False(connection.IsLocal);
            Assert.Equal("Connection 0x10", connection.ToString());
            connection.Dispose();
            connection.Dispose();

            // Close runs before cleanup, cleanup receives true from Dispose, and the second
            // Dispose adds nothing.
            Assert.Equal(new[] { "close", "cleanup True" }, events);

            var localEvents = new List<string>();
            var local = new VddkConnection(new ConnectParameters(), new IntPtr(0x11), null, false, h => localEvents.Add("close"), disposing => localEvents.Add("cleanup"));
            Assert.True(local.IsLocal);
            local.Dispose();
            // With the flag false, only close runs; the connection built from empty parameters
            // reports IsLocal.
            Assert.Equal(new[] { "close" }, localEvents);
        }
    }
}
