/*
 * Checks the text of a volume image check report. With no failed records, the text carries the
 * display name and a success line. With failed records, the text carries the record count and no
 * success line.
 */
using System;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class VolumeImageCheckReportTests
    {
        [Fact]
        public void CleanReportSaysTheImagePassed()
        {
            // An empty GUID agent and no failed records give the plain passing text.
            var report = new VolumeImageCheckReport { AgentId = Guid.Empty, VolumeImageDisplayName = "C:" };

            string text = report.ToString();

            Assert.Contains("Display name: C:", text);
            Assert.Contains("passed check successfully", text);
            Assert.DoesNotContain("Failed DVM records count", text);
        }

        [Fact]
        public void FailedRecordsAreCountedAndThereIsNoSuccessLine()
        {
            var report = new VolumeImageCheckReport { VolumeImageDisplayName = "D:" };
            report.FailedDvmRecordReports.Add(new FailedDvmRecordReport { RecordId = 7, DataBlockOffset = 3 });
            report.FailedDvmRecordReports.Add(new FailedDvmRecordReport { RecordId = 9, DataBlockOffset = 4 });

            string text = report.ToString();

            // Two failed records give the count 2, with LF line breaks around it exactly.
            Assert.Contains("Failed DVM records count:\n2\n", text);
            Assert.DoesNotContain("passed check successfully", text);
        }
    }
}
