/*
 * Runs against a started Core and asks the resolved IDvmRepositoryService to move repository files
 * to data and metadata paths that do not exist, expecting a RepositorySpecificationException.
 */
using System.Collections.ObjectModel;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RepositoryDirectoriesTests
    {
        [Fact]
        public void MovingRepositoryFilesToUnreachablePathsIsRefusedNamingThePaths()
        {
            StartedCore.Run(() =>
            {
                var directories = new Collection<RepositoryDirectory>
                {
                    new RepositoryDirectory { Path = "/nonexistent/data", PathType = RepositoryDirectoryType.Data },
                    new RepositoryDirectory { Path = "/nonexistent/metadata", PathType = RepositoryDirectoryType.Metadata }
                };

                var error = Assert.Throws<RepositorySpecificationException>(() => Container.Current.Resolve<IDvmRepositoryService>().UpdateRepositoriesDirectoriesPaths(directories, false));

                // The message lists the unreachable paths in the order given, joined by a comma
                // and a space.
                Assert.Contains("/nonexistent/data, /nonexistent/metadata", error.Message);
            });
        }
    }
}
