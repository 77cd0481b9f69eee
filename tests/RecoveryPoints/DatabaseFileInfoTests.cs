/*
 * Tests that database file infos built from data and log files compare by path, ignoring case.
 */
using System.Linq;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Core.Contracts.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class DatabaseFileInfoTests
    {
        [Fact]
        public void PathsDifferingOnlyInCaseAreTheSameFile()
        {
            var data = new DataFile { Path = @"C:\Data\DB.mdf" }.ToDatabaseFileInfo();
            var log = new LogFile { Path = @"c:\data\db.MDF" }.ToDatabaseFileInfo();

            Assert.Equal(data, log);
            // The hash codes must also agree, or hashed sets would keep both.
            Assert.Equal(data.GetHashCode(), log.GetHashCode());
            // Union removes duplicates by equality and hash, so the two infos collapse into one.
            Assert.Single(new[] { data }.Union(new[] { log }));
        }

        [Fact]
        public void DifferentPathsAreDifferentFiles()
        {
            var data = new DataFile { Path = @"C:\Data\DB.mdf" }.ToDatabaseFileInfo();
            var log = new LogFile { Path = @"C:\Data\DB_log.ldf" }.ToDatabaseFileInfo();

            Assert.NotEqual(data, log);
            // The path is kept as given.
            Assert.Equal(@"C:\Data\DB_log.ldf", log.Path);
        }
    }
}
