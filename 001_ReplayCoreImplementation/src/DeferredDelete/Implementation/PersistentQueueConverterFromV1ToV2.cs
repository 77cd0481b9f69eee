/*
 * Rewrites a version-1 persistent deletion queue in place into the version-2 layout. It reads and
 * checks the old header, copies every entry between Head and Tail into an in-memory queue, then
 * writes each one as a V2 entry directly after the V2 header, and finally writes the V2 header and
 * flushes. If the old header fails its checks, no entries are carried over and the result is an
 * empty V2 queue.
 */
using System.Collections;
using System.Runtime.InteropServices;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DeferredDelete;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
   #pragma warning disable 3003
   public class PersistentQueueConverterFromV1ToV2 : IPersistQueueConverter
   {
      public System.Version SourceVersion
      {
         get { return new System.Version(1, 0); }
      }

      public void Convert(IPersistentQueueStorage storage)
      {
         var queue = new Queue();
         // Sizes come from the unmanaged struct layouts, and the file offsets depend on them.
         var v1HeaderSize = Marshal.SizeOf(typeof(PersistentQueueHeader));
         var entryV1Size = Marshal.SizeOf(typeof(DeleteQueueEntry));
         // Storage no larger than a V1 header holds no entries, so it is converted to an empty
         // queue.
         if (storage.Size > v1HeaderSize)
         {
            var header = storage.ReadHeader<PersistentQueueHeader>();
            // A valid header has Tail within the storage, Head <= Tail, and both on entry
            // boundaries after the header; with a 16-byte header and 12-byte entries, Tail 52
            // holds three entries and Tail 50 is rejected.
            if (header.Tail > storage.Size || ((header.Tail - v1HeaderSize) % entryV1Size != 0) || (header.Head > header.Tail) || ((header.Head - v1HeaderSize) % entryV1Size != 0))
            {
               //broken data
               header.Tail = v1HeaderSize;
               // These reset values are not written back; they only ensure that no entries are
               // read.
               header.Head = v1HeaderSize;
            }
            else
            {
               // Every entry is read before anything is written, because the V2 entries are
               // written over the same storage at different offsets and would overwrite unread V1
               // data.
               for (int i = header.Head; i < header.Tail; i += entryV1Size)
               {
                  var entry = storage.ReadItem<DeleteQueueEntry>(i);
                  queue.Enqueue(entry);
               }
            }
         }
         var newHeader = new PersistentQueueHeaderWithVersion(new System.Version(2, 0));
         object itemToWrite = queue.Count > 0 ? queue.Dequeue() : null;
         var headerV2Size = Marshal.SizeOf(typeof(PersistentQueueHeaderWithVersion));
         var entryV2Size = Marshal.SizeOf(typeof(DeleteQueueEntryV2));
         int pos = headerV2Size;
         while (itemToWrite != null)
         {
            var itemV1 = (DeleteQueueEntry) itemToWrite;
            // The fourth argument is 0, the same value PutFileVersionInQueue uses for new entries.
            storage.WriteItem(new DeleteQueueEntryV2(itemV1.RpfsFileId, itemV1.FileType, itemV1.State, 0), pos);
            pos += entryV2Size;
            itemToWrite = queue.Count > 0 ? queue.Dequeue() : null;
         }
         // Tail points past the last written entry, as in the first version. For example, a header
         // H, entry size E and 3 entries give Tail = H + 3E. With no entries, Tail = H.
         newHeader.Tail = pos;
         storage.WriteHeader(newHeader);
         storage.Flush();
      }
   }
   #pragma warning restore 3003
}
