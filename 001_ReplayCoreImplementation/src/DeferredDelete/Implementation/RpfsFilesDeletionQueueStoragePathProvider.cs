/*
 * Places the deletion queue file in the metadata path of the repository's first file
 * configuration, or, if it has none, in the system temp directory under a name prefixed with the
 * repository id.
 */
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
   public static class RpfsFilesDeletionQueueStoragePathProvider
   {
      const string StorageFileName = "Deletion.queue";

      public static string GetDeletionQueueStoragePathFor(IDvmRepository repository)
      {
         var rpfsConfiguration = repository.Configuration.FileConfigurations.FirstOrDefault();
         return 
           rpfsConfiguration != null ? 
              Path.Combine(rpfsConfiguration.Specification.MetadataPath, StorageFileName) :
              Path.Combine(Path.GetTempPath(), repository.Id + StorageFileName);
      }
   }
}
