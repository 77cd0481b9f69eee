/*
 * Uses the folder handed in by a started Core with a database. It rotates the mongod log twice and
 * removes rotated files older than a cutoff. The first rotated file is aged by ten days, so
 * removal with a one-day cutoff must delete it and keep both the second rotated file and the live
 * mongod.log.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Implementation.Storage.AutoLogFilesRotating;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The log of the started Core's database service: rotated, and the old rotated files removed.
    /// </summary>
    public class MongoLogRotationServiceTests
    {
        [Fact]
        public void TheLogIsRotatedAndOnlyOldRotatedFilesAreRemoved()
        {
            StartedCoreWithDatabase.Run(folder =>
            {
                var rotation = Container.Current.Resolve<IMongoLogRotationService>();
                Assert.True(rotation.TryRotateLogFiles(CancellationToken.None));
                // Exactly one rotated file after the first rotation; Assert.Single returns its
                // path.
                var old = Assert.Single(Directory.GetFiles(folder, "mongod.log.2*"));
                // Ten days old, well past the one-day cutoff used below.
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
                Thread.Sleep(10);
                Assert.True(rotation.TryRotateLogFiles(CancellationToken.None));

                // The cutoff is one day ago, so the aged file is older than it and the file from
                // the second rotation is not.
                rotation.RemoveOldLogFiles(DateTime.UtcNow.AddDays(-1), CancellationToken.None);

                Assert.DoesNotContain(old, Directory.GetFiles(folder, "mongod.log.2*"));
                Assert.Single(Directory.GetFiles(folder, "mongod.log.2*"));
                Assert.True(File.Exists(Path.Combine(folder, "mongod.log")));
            });
        }
    }
}
