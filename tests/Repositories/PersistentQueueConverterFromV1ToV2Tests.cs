/*
 * Checks PersistentQueueConverterFromV1ToV2 on a deletion queue file laid out in the first
 * version's format. Each test writes a first-version header and entries directly through
 * FilePersistentQueueStorage, converts the file in place, then reads back the versioned header and
 * the second-version entries. A header whose range holds whole entries keeps every entry with its
 * id, type and state, while a broken range yields an empty queue.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class PersistentQueueConverterFromV1ToV2Tests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new file, which is deleted after the test.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".queue");

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void QueuedEntriesOfTheFirstVersionAreKeptWithTheirStates()
        {
            // Struct sizes from Marshal.SizeOf fix the first-version layout: entries begin right
            // after the header and follow one another.
            var v1HeaderSize = Marshal.SizeOf(typeof(PersistentQueueHeader));
            var v1EntrySize = Marshal.SizeOf(typeof(DeleteQueueEntry));
            using (var storage = new FilePersistentQueueStorage(_path))
            {
                storage.WriteItem(new DeleteQueueEntry(11, RpfsFileType.Index, DeleteQueueProcessingState.ProcessingStarted), v1HeaderSize);
                storage.WriteItem(new DeleteQueueEntry(12, RpfsFileType.CustomMetadata, DeleteQueueProcessingState.ToBeProcessed), v1HeaderSize + v1EntrySize);
                // Head points at the first entry and Tail just past the second, which makes a
                // queue of two.
                storage.WriteHeader(new PersistentQueueHeader { Head = v1HeaderSize, Tail = v1HeaderSize + (2 * v1EntrySize) });

                new PersistentQueueConverterFromV1ToV2().Convert(storage);

                var header = storage.ReadHeader<PersistentQueueHeaderWithVersion>();
                var v2EntrySize = Marshal.SizeOf(typeof(DeleteQueueEntryV2));
                Assert.Equal(new Version(2, 0), header.Version);
                // The entry count is the span from Head to Tail divided by the second-version
                // entry size, which gives 2 here.
                Assert.Equal(2, (header.Tail - header.Head) / v2EntrySize);
                var first = storage.ReadItem<DeleteQueueEntryV2>(header.Head);
                var second = storage.ReadItem<DeleteQueueEntryV2>(header.Head + v2EntrySize);
                Assert.Equal(11UL, first.RpfsFileId);
                Assert.Equal(DeleteQueueProcessingState.ProcessingStarted, first.State);
                Assert.Equal(RpfsFileType.CustomMetadata, second.FileType);
                // First-version entries carry no additional data, so the converted entries hold 0.
                Assert.Equal(0UL, second.AdditionalData);
            }
        }

        [Fact]
        public void BrokenFirstVersionHeaderGivesAnEmptyQueue()
        {
            var v1HeaderSize = Marshal.SizeOf(typeof(PersistentQueueHeader));
            using (var storage = new FilePersistentQueueStorage(_path))
            {
                storage.WriteItem(new DeleteQueueEntry(11, RpfsFileType.Index, DeleteQueueProcessingState.ToBeProcessed), v1HeaderSize);
                // Tail sits only three bytes past Head, and the test's name treats this header as
                // broken.
                storage.WriteHeader(new PersistentQueueHeader { Head = v1HeaderSize, Tail = v1HeaderSize + 3 });

                new PersistentQueueConverterFromV1ToV2().Convert(storage);

                var header = storage.ReadHeader<PersistentQueueHeaderWithVersion>();
                // Head equal to Tail means an empty queue.
                Assert.Equal(header.Head, header.Tail);
            }
        }
    }
}
