/*
 * Tests the helper that checks whether a DVM repository can be reached. It uses a repository fake
 * whose Status getter and setter share one captured local, so any status the helper sets is what
 * later reads see. A file system that throws must surface as RepositoryUnavailableException
 * wrapping that exact exception, and must leave the status NotAvailable. A repository not in
 * Normal status must fail without its file system being read.
 */
using System;
using System.IO;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class CachedVerifyDvmRepositoryAvailabilityHelperTests
    {
        private static InterfaceFake<IDvmRepositoryInternal> Repository(RepositoryStatus status, Func<object[], object> fileSystem)
        {
            // Both status handlers below capture this local; it is the only state the fake keeps.
            var current = status;
            var fake = new InterfaceFake<IDvmRepositoryInternal>();
            fake.On("get_Name", _ => "Repository1")
                .On("get_Status", _ => current)
                .On("set_Status", a => { current = (RepositoryStatus)a[0]; return null; })
                .On("get_Configuration", _ => new RepositoryConfiguration())
                .On("get_FileSystem", fileSystem);
            return fake;
        }

        private static CachedVerifyDvmRepositoryAvailabilityHelper Helper(IDvmRepositoryInternal repository)
        {
            return new CachedVerifyDvmRepositoryAvailabilityHelper(repository, null, new InterfaceFake<IDirectoryWrapper>().Object);
        }

        [Fact]
        public void UnreadableRepositoryIsReportedUnavailableWithItsCauseAndMarkedNotAvailable()
        {
            var cause = new IOException("the repository files are gone");
            var repository = Repository(RepositoryStatus.Normal, _ => { throw cause; }).Object;

            var error = Assert.Throws<RepositoryUnavailableException>(() => Helper(repository).VerifyAvailability(true));

            Assert.Same(cause, error.InnerException);
            Assert.Equal(RepositoryStatus.NotAvailable, repository.Status);
        }

        [Fact]
        public void RepositoryThatIsNotNormalIsNotVerified()
        {
            // The file system handler throws the very exception type the test expects, so the
            // Throws assertion alone proves nothing; the Calls check shows the handler was never
            // reached.
            var fake = Repository(RepositoryStatus.Offline, _ => { throw new InvalidOperationException("must not be read"); });

            Assert.Throws<InvalidOperationException>(() => Helper(fake.Object).VerifyAvailability(true));

            Assert.DoesNotContain(fake.Calls, c => c.Key == "get_FileSystem");
            // Status stays Offline, so the failure did not mark the repository NotAvailable.
            Assert.Equal(RepositoryStatus.Offline, fake.Object.Status);
        }

        [Fact]
        public void LocalRepositoryNeedsNoLocationCheck()
        {
            var fake = Repository(RepositoryStatus.Normal, _ => null);

            Helper(fake.Object).VerifyLocation(true);

            // VerifyLocation finishes without ever reading Configuration.
            Assert.DoesNotContain(fake.Calls, c => c.Key == "get_Configuration");
        }
    }
}
