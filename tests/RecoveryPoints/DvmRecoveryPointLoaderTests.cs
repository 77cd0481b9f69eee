/*
 * Runs inside a started Core and resolves the recovery points loader factory from the container.
 * It hands that factory a DVM repository whose file system root holds a single agent directory.
 * That directory names its agent through the "agent" custom metadata and holds no files. The test
 * checks that loading still writes custom metadata back to the directory.
 */
using System;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class DvmRecoveryPointLoaderTests
    {
        [Fact]
        public void RecoveryPointsLoadFromADvmRepositoryWhoseAgentDirectoryHoldsNoImage()
        {
            StartedCore.Run(() =>
            {
                var agent = new AgentAssociation { AgentId = Guid.NewGuid(), AgentDisplayName = "Agent1" };
                // ReadCustomMetadata answers only for the "agent" key and gives null for any other
                // key.
                var agentDirectory = new Fake<IDirectory>()
                    .On("ReadCustomMetadata", args => (string)args[0] == "agent" ? agent : null)
                    .Returns("get_Files", new IFile[0]);
                var root = new Fake<IDirectory>().Returns("get_Subdirectories", new[] { agentDirectory.Object });
                var fileSystem = new Fake<IRepositoryFileSystem>().Returns("GetRootDirectory", root.Object);
                var repository = new Fake<IDvmRepository>()
                    .Returns("get_Id", Guid.NewGuid())
                    .Returns("get_FileSystem", fileSystem.Object)
                    .Returns("get_Specification", new RepositorySpecification { Name = "Repository1" });

                using (var loader = Container.Current.Resolve<IRecoveryPointsLoaderFactory>().Create(repository.Object))
                {
                    loader.LoadRecoveryPoints(CancellationToken.None, null);
                }

                // Calls holds the names of the members invoked on the directory, so this shows
                // metadata was written while loading or disposing the loader.
                Assert.Contains("WriteCustomMetadata", agentDirectory.Calls);
            });
        }
    }
}
