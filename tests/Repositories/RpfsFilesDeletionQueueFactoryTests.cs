/*
 * Writes a deletion queue file by hand, with a header followed by two fixed-size entries, then
 * checks that the factory resolved from the started Core opens it for a repository. The opened
 * queue must report both entries and dequeue them in the order they were written.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Ioc;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RpfsFilesDeletionQueueFactoryTests
    {
        [Fact]
        public void ADeletionQueueOfTheFirstVersionIsOpenedWithItsEntries()
        {
            StartedCore.Run(() =>
            {
                var repository = new Fake<IDvmRepository>().Returns("get_Id", Guid.NewGuid()).Returns("get_Configuration", new RepositoryConfiguration()).Object;
                // The file sits in the temp folder, named from the repository id plus
                // "Deletion.queue", so the factory has to look for this exact name.
                var path = Path.Combine(Path.GetTempPath(), repository.Id + "Deletion.queue");
                // Marshal.SizeOf gives each struct's unmanaged size, and the items are laid out by
                // these sizes as byte offsets.
                var headerSize = Marshal.SizeOf(typeof(PersistentQueueHeader));
                var entrySize = Marshal.SizeOf(typeof(DeleteQueueEntry));
                // The storage is disposed at the end of this block, so the file is no longer held
                // open when the factory opens it.
                using (var storage = new FilePersistentQueueStorage(path))
                {
                    storage.WriteItem(new DeleteQueueEntry(11, RpfsFileType.Index, DeleteQueueProcessingState.ToBeProcessed), headerSize);
                    storage.WriteItem(new DeleteQueueEntry(12, RpfsFileType.CustomMetadata, DeleteQueueProcessingState.ToBeProcessed), headerSize + entrySize);
                    // Head points at the first entry, just past the header. Tail is two entry
                    // sizes further, the end of the second entry, so the queue spans exactly the
                    // two items written.
                    storage.WriteHeader(new PersistentQueueHeader { Head = headerSize, Tail = headerSize + (2 * entrySize) });
                }

                try
                {
                    using (var queue = Container.Current.Resolve<IRpfsFilesDeletionQueueFactory>().Create(repository))
                    {
                        Assert.Equal(2, queue.Count);
                        Assert.Equal(11UL, queue.Dequeue().RpfsFileId);
                        Assert.Equal(12UL, queue.Dequeue().RpfsFileId);
                    }
                }
                finally
                {
                    // The finally block deletes the file even when an assertion fails.
                    File.Delete(path);
                }
            });
        }
    }
}
