/*
 * Round-trips a finished job's info through BackgroundJobInfoSerializer and checks that the id,
 * summary, progress and the request's concrete type all survive.
 */
using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Implementation.BackgroundJobs;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class BackgroundJobInfoSerializerTests
    {
        [Fact]
        public void FinishedJobInfoIsWrittenForTheJobHistoryAndReadBack()
        {
            var serializer = new BackgroundJobInfoSerializer();
            var info = new BackgroundJobInfo { Id = Guid.NewGuid(), Summary = "Refreshing metadata", Progress = 7, Request = new RefreshAgentsMetadataJobRequest() };

            var read = serializer.Deserialize(serializer.Serialize(info));

            Assert.Equal(info.Id, read.Id);
            Assert.Equal("Refreshing metadata", read.Summary);
            // Progress is an unsigned long, so 7 is compared as 7UL.
            Assert.Equal(7UL, read.Progress);
            Assert.IsType<RefreshAgentsMetadataJobRequest>(read.Request);
        }
    }
}
