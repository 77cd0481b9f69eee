using System;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackgroundJobs;
using Xunit;

namespace Replay.Core.Tests.P6
{
    /// <summary>
    /// The archive check job, as the started Core builds it.
    /// </summary>
    public class CheckBackupJobTests
    {
        [Fact]
        public void TheCheckOfAnArchiveIsBuiltFromTheStart()
        {
            StartedCore.Run(() =>
            {
                var folder = Path.Combine(Path.GetTempPath(), "p6-check-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    var job = Container.Current.Resolve<IBackgroundJobInstanceBuilder>().CreateJob(new CheckBackupJobRequest { Location = new LocalBackupLocation { Path = folder } });

                    Assert.Equal(JobProgressUnit.None.Name, job.SelectInfo().WorkUnit);
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            });
        }
    }
}
