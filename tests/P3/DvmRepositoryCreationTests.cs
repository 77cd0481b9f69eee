using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Repositories;
using Xunit;

namespace Replay.Core.Tests.P3
{
    public class DvmRepositoryCreationTests
    {
        [Fact]
        public void ANewDvmRepositoryIsMountedByItsMaintenance()
        {
            var folder = Path.Combine(Path.GetTempPath(), "dvm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                StartedCore.Run(() =>
                {
                    var file = new RepositoryFileSpecification { DataPath = Path.Combine(folder, "data"), MetadataPath = Path.Combine(folder, "metadata"), Size = 1UL << 30 };
                    var repository = Container.Current.Resolve<IDvmRepositoryService>().CreateNewRepository(new RepositorySpecification { Name = "Repository1" }, new List<RepositoryFileSpecification> { file });

                    Container.Current.Resolve<IRepositoriesMaintenanceManager>().WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMinutes(1));

                    Assert.Equal(RepositoryStatus.Mounted, repository.Status);
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
