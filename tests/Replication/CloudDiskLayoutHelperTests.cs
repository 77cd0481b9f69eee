/*
 * Tests that the cloud disk layout helper writes an object to a cloud container and reads it back
 * through an ICloudProvider. The provider is a fake backed by a dictionary whose keys are built
 * from the container and the path. Writers store their bytes when disposed, and readers of a
 * missing key throw FileNotFoundException. The tests also check that a write with a cancelled
 * token stores nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Core.Implementation.Backup;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class CloudDiskLayoutHelperTests
    {
        /// <summary>
        /// A small data contract with two members; the values written must come back equal after
        /// the helper serializes and reads them.
        /// </summary>
        [DataContract]
        public class Manifest
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public int Count { get; set; }
        }

        /// <summary>
        /// A cloud container held in memory: a writer's bytes are kept (by container and path) when it is closed.
        /// </summary>
        private sealed class StoredStream : MemoryStream
        {
            /// <summary>
            /// Called with the stream's whole content when it is disposed; it is set by the fake's
            /// GetWriter.
            /// </summary>
            private readonly Action<byte[]> _store;

            public StoredStream(Action<byte[]> store)
            {
                _store = store;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // ToArray runs before base.Dispose, so the content is copied into the
                    // dictionary before the stream closes.
                    _store(ToArray());
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Arguments 0 and 1 of each call are joined as container + "/" + path, so a write, read
        /// and exists check for the same container and path all use one key.
        /// </summary>
        private static InterfaceFake<ICloudProvider> Container(Dictionary<string, byte[]> files)
        {
            var fake = new InterfaceFake<ICloudProvider>();
            fake.On("GetWriter", a => new StoredStream(bytes => files[a[0] + "/" + a[1]] = bytes))
                .On("GetReader", a =>
                {
                    byte[] bytes;
                    if (!files.TryGetValue(a[0] + "/" + a[1], out bytes))
                    {
                        // A missing key throws FileNotFoundException with the path, the failure
                        // the last test expects from the helper.
                        throw new FileNotFoundException((string)a[1]);
                    }
                    return new MemoryStream(bytes);
                })
                .On("IsFileExists", a => files.ContainsKey(a[0] + "/" + a[1]));
            return fake;
        }

        [Fact]
        public void ObjectWrittenToTheCloudContainerIsReadBack()
        {
            var files = new Dictionary<string, byte[]>();
            // The helper is given the container "archive" and "core1"; the written path
            // "core1/manifest.xml" becomes the key under "archive".
            var helper = new CloudDiskLayoutHelper("archive", "core1", Container(files).Object);

            helper.WriteObject(new Manifest { Name = "agent", Count = 3 }, "core1/manifest.xml", CancellationToken.None);
            var read = helper.ReadObject<Manifest>("core1/manifest.xml");

            Assert.True(helper.IsFileExists("core1/manifest.xml"));
            Assert.Equal("agent", read.Name);
            Assert.Equal(3, read.Count);
        }

        [Fact]
        public void WritingACancelledObjectStoresNothing()
        {
            var files = new Dictionary<string, byte[]>();
            var helper = new CloudDiskLayoutHelper("archive", "core1", Container(files).Object);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // The token is already cancelled before the call, so WriteObject throws, and the empty
            // dictionary shows that no writer was disposed.
            Assert.Throws<OperationCanceledException>(() => helper.WriteObject(new Manifest(), "core1/manifest.xml", cancelled.Token));
            Assert.Empty(files);
        }

        [Fact]
        public void ReadingAMissingObjectFails()
        {
            var helper = new CloudDiskLayoutHelper("archive", "core1", Container(new Dictionary<string, byte[]>()).Object);

            Assert.Throws<FileNotFoundException>(() => helper.ReadObject<Manifest>("core1/missing.xml"));
        }
    }
}
