/*
 * Runs the volume image checker on a fake DVM image. Image wires a fake repository whose index
 * reader reports record IDs with their block offsets, and whose volume faults a metadata or record
 * read. The first test shows that a DedupeVolumeOperationException becomes a failed record entry
 * with that record's code and block offset, with no check exception. The second test shows that an
 * IOException from reading records is reported as the check exception's type.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Implementation.Buffers;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The read check of a volume image of a DVM repository.
    /// </summary>
    public class VolumeImageCheckerTests
    {
        [Fact]
        public void RecordsWhoseMetadataCannotBeReadAreReportedWithTheirBlockOffsets()
        {
            // The image's index: block 0 holds record 41, block 1 record 42; the engine cannot read record 42.
            var indexReader = new Fake<IFileVersionIndexReader>().On("ForGroupedIndexEntries", args =>
            {
                ((Action<IBuffer<ulong>, IBuffer<ulong>, uint>)args[1])(
                    new AdHocBuffer<ulong>(new ulong[] { 41, 42 }), new AdHocBuffer<ulong>(new ulong[] { 0, 1 }), 2);
                // Returning null answers the call after the callback has already delivered both
                // buffers, each holding 2 entries.
                return null;
            });
            var failure = new DedupeVolumeOperationException("record not found");
            // Only record 42 is listed as failed, so record 41 must not be reported even though
            // the same metadata read faulted.
            failure.FailedRecordResultCodes.Add(42, ResultCodes.NotFound);
            var volume = new Fake<IDedupeVolumeInternal>().On("StartReadMetadata", _ =>
            {
                var read = new TaskCompletionSource<IReadMetadataResult>();
                read.SetException(failure);
                return read.Task;
            });

            // The checker gets null for its first argument and a real BufferService. Only metadata
            // is the target here.
            var report = new VolumeImageChecker(null, new BufferService())
                .CheckVolumeImage(Image(volume.Object, indexReader.Object), ReadCheckTargets.Metadata, CancellationToken.None, ReadCheckMode.Normal);

            var failed = report.FailedDvmRecordReports.Single();
            Assert.Equal(42UL, failed.RecordId);
            // Record 42's offset is 1, taken from the index's offsets buffer at the same position
            // as its record ID.
            Assert.Equal(1UL, failed.DataBlockOffset);
            Assert.Equal(ResultCodes.NotFound, failed.ErrorCode);
            Assert.Null(report.CheckException);
        }

        [Fact]
        public void RecordsThatCannotBeReadForAnotherReasonFailTheCheck()
        {
            var indexReader = new Fake<IFileVersionIndexReader>().On("ForGroupedIndexEntries", args =>
            {
                ((Action<IBuffer<ulong>, IBuffer<ulong>, uint>)args[1])(
                    new AdHocBuffer<ulong>(new ulong[] { 41 }), new AdHocBuffer<ulong>(new ulong[] { 0 }), 1);
                return null;
            });
            // Only StartReadRecords is set up, and the target here is RawData, not Metadata.
            var volume = new Fake<IDedupeVolumeInternal>().On("StartReadRecords", _ =>
            {
                var read = new TaskCompletionSource<IReadRecordsResult>();
                read.SetException(new System.IO.IOException("the data file can't be read"));
                return read.Task;
            });

            var report = new VolumeImageChecker(null, new BufferService())
                .CheckVolumeImage(Image(volume.Object, indexReader.Object), ReadCheckTargets.RawData, CancellationToken.None, ReadCheckMode.Normal);

            // The report keeps the exception's full type name instead of turning it into failed
            // records.
            Assert.Equal(typeof(System.IO.IOException).FullName, report.CheckException.Type);
        }

        /// <summary>
        /// Chains the fakes: image → DvmBasedVolumeSnapshot → file version → repository, which
        /// holds the volume and the index manager that opens the given reader.
        /// </summary>
        private static IVolumeImageInternal Image(IDedupeVolumeInternal volume, IFileVersionIndexReader indexReader)
        {
            var repository = new Fake<IDvmRepositoryInternal>()
                .Returns("get_Volume", volume)
                .Returns("get_FileVersionIndexManager", new Fake<IFileVersionIndexManager>().Returns("OpenIndexForRead", indexReader).Object);
            var fileVersion = new Fake<IFileVersionInternal>()
                .Returns("get_Repository", repository.Object)
                .Returns("get_Specification", new FileVersionSpecification { IndexRpfsFileId = 5 });
            return new Fake<IVolumeImageInternal>()
                .Returns("get_DisplayName", "C:")
                .Returns("get_VolumeSnapshot", new DvmBasedVolumeSnapshot(fileVersion.Object, null))
                .Object;
        }
    }
}
