/*
 * Runs in the started Core on a fresh DVM repository and tampers with its record files on disk
 * directly. One test builds a four-block image, deletes one record file and corrupts another. It
 * then expects the volume image checker, the agent recovery point check job and the repository
 * integrity job each to report the damage. The other test writes a single block under one key and
 * reads it back with no key, with a different key and with the right key.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The records of the dedupe engine's stand-in in a DVM repository of the started Core: what the checks see of lost and
    /// corrupt records, and records kept encrypted with their key.
    /// </summary>
    public class DedupeEngineRecordsTests
    {
        private const int BlockSize = 8192;
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void TheChecksOfTheAgentAndOfTheRepositoryReportALostAndACorruptRecord()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // Byte i holds i / BlockSize + 1, so block 0 is all 1s, block 1 all 2s, up to
                // block 3 all 4s, and no two blocks share content.
                DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, data: Enumerable.Range(0, 4 * BlockSize).Select(i => (byte)(i / BlockSize + 1)).ToArray());
                // Single() requires the repository to have exactly one file; sorting by name makes
                // records[0] and records[1] the same files on every run.
                var records = Directory.GetFiles(Path.Combine(repository.Files.Single().Specification.DataPath, "records")).OrderBy(x => x).ToArray();
                File.Delete(records[0]);
                var corrupt = File.ReadAllBytes(records[1]);
                // Flips every bit of the last byte, keeping the file's length while changing its
                // contents.
                corrupt[corrupt.Length - 1] ^= 0xFF;
                File.WriteAllBytes(records[1], corrupt);
                var image = Container.Current.Resolve<IRecoveryPointsProvider>().FindVolumeImages(x => x.AgentId == _agentId).Single();
                // Built here but only submitted at the job run below, after the direct check.
                var check = new CheckAgentRecoveryPointsJobRequest { AgentIds = { _agentId }, Targets = RecoveryPointsCheckTargets.CheckChecksum };
                check.VolumeImagesIds.Add(image.Id);

                var report = Container.Current.Resolve<IVolumeImageChecker>().CheckVolumeImage(image, ReadCheckTargets.RawData, CancellationToken.None, ReadCheckMode.CheckAllRps);

                // Failures are ordered by block offset. The lower one must be the deleted record
                // (NotFound); the other is the corrupted one, reported with both the
                // ChecksumMismatch and DataIntegrityViolation flags.
                Assert.Equal(new[] { ResultCodes.NotFound, ResultCodes.ChecksumMismatch | ResultCodes.DataIntegrityViolation }, report.FailedDvmRecordReports.OrderBy(x => x.DataBlockOffset).Select(x => x.ErrorCode).ToArray());
                // RunJob swallows the job's AggregateException, so a failing check shows only as
                // Error status.
                Assert.Equal(JobStatus.Error, DvmRepositoryCreationTests.RunJob(check).Status);
                Assert.Equal(JobStatus.Error, DvmRepositoryCreationTests.RunJob(new CheckRepositoryIntegrityJobRequest { RepositoryId = repository.Id, Targets = ReadCheckTargets.RawData }).Status);
            });
        }

        [Fact]
        public void ARecordWrittenWithAnEncryptionKeyIsReadBackOnlyWithThatKey()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var dvm = (IDvmRepositoryInternal)repository;
                var data = Enumerable.Range(0, BlockSize).Select(i => (byte)i).ToArray();
                // Passed to the write and then to every read; ids[0] is the key under which each
                // failed read reports its code.
                var ids = new ulong[1];
                var read = new byte[BlockSize];
                using (var key = dvm.VolumeManager.CreateKey(new byte[] { 1, 2, 3 }))
                using (var otherKey = dvm.VolumeManager.CreateKey(new byte[] { 4 }))
                {
                    dvm.Volume.WriteRecords(data, ids, Modes.Deduplicate, BlockSize, 1, key);

                    // Without any key the read fails with EncryptionKeyRequired for that record;
                    // with the other key it fails with KeyMismatch instead.
                    Assert.Equal(ResultCodes.EncryptionKeyRequired, Assert.Throws<DedupeVolumeOperationException>(() => dvm.Volume.ReadRecords(read, ids, BlockSize, 1, null)).FailedRecordResultCodes[ids[0]]);
                    Assert.Equal(ResultCodes.KeyMismatch, Assert.Throws<DedupeVolumeOperationException>(() => dvm.Volume.ReadRecords(read, ids, BlockSize, 1, otherKey)).FailedRecordResultCodes[ids[0]]);
                    dvm.Volume.ReadRecords(read, ids, BlockSize, 1, key);
                    // Only the key used for writing gives back the bytes that were written.
                    Assert.Equal(data, read);
                }
            });
        }
    }
}
