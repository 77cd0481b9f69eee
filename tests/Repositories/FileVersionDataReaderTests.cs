/*
 * Tests FileVersionDataReader against fakes: the buffer service reports 256 records per buffer and
 * always hands out the same record ids buffer. The volume's StartReadRecords is routed to a
 * per-test delegate. A read must first look up its blocks in the index into that buffer, then read
 * the records from the volume with it, and dispose the buffer whether the read succeeds or fails.
 * A read longer than one buffer is refused before any volume call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Core.Tests.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class FileVersionDataReaderTests
    {
        private readonly InterfaceFake<IBuffer<ulong>> _recordIds = new InterfaceFake<IBuffer<ulong>>();
        private readonly InterfaceFake<IFileVersionIndexReader> _index = new InterfaceFake<IFileVersionIndexReader>();
        private readonly InterfaceFake<IDedupeVolume> _volume = new InterfaceFake<IDedupeVolume>();

        private FileVersionDataReader CreateReader(Func<object, Task<IReadRecordsResult>> read)
        {
            // a[5] is the state object of the read; the delegates pass it to TaskCompletionSource
            // so the returned task carries it as AsyncState.
            _volume.On("StartReadRecords", a => read(a[5]));
            var buffers = new InterfaceFake<IBufferService>()
                .On("get_RecordsPerBuffer", _ => 256u)
                .On("GetRecordIdsBuffer", _ => _recordIds.Object)
                .Object;
            var repository = new InterfaceFake<IDvmRepositoryInternal>()
                .On("get_BufferService", _ => buffers)
                .On("get_Volume", _ => _volume.Object)
                .Object;
            return new FileVersionDataReader(repository, _index.Object, null);
        }

        [Fact]
        public void BlocksAreLookedUpInTheIndexAndReadFromTheVolume()
        {
            var reader = CreateReader(state =>
            {
                var done = new TaskCompletionSource<IReadRecordsResult>(state);
                done.SetResult(null);
                return done.Task;
            });
            var data = new InterfaceFake<IBuffer<byte>>().Object;

            reader.StartRead(data, 100, 16).Wait();

            var lookup = _index.Calls.Single(c => c.Key == "ReadIndexEntries").Value;
            // Offset 100 and count 16 reach the index unchanged, as ulong and uint, together with
            // the shared record ids buffer to fill.
            Assert.Equal(new object[] { 100ul, 16u, _recordIds.Object }, lookup);
            var read = _volume.Calls.Single(c => c.Key == "StartReadRecords").Value;
            Assert.Same(data, read[0]);
            Assert.Same(_recordIds.Object, read[1]);
            // Argument 3 of the volume read is the block count; argument 2 is not checked.
            Assert.Equal(16u, read[3]);
            Assert.Contains(_recordIds.Calls, c => c.Key == "Dispose");
        }

        [Fact]
        public void FailedReadSurfacesAndStillGivesBackTheRecordIdsBuffer()
        {
            var reader = CreateReader(state =>
            {
                var failed = new TaskCompletionSource<IReadRecordsResult>(state);
                failed.SetException(new DedupeVolumeManagerException("record missing"));
                return failed.Task;
            });

            // Wait wraps the volume failure in an AggregateException; Flatten reaches the
            // DedupeVolumeManagerException thrown by the volume.
            var error = Assert.Throws<AggregateException>(() => reader.StartRead(new InterfaceFake<IBuffer<byte>>().Object, 0, 1).Wait());

            Assert.IsType<DedupeVolumeManagerException>(error.Flatten().InnerExceptions.First());
            Assert.Contains(_recordIds.Calls, c => c.Key == "Dispose");
        }

        [Fact]
        public void ReadLongerThanARecordIdsBufferIsRefused()
        {
            // 257 is one more than the 256 records per buffer; the delegate throws in case a read
            // is still attempted.
            var reader = CreateReader(state => { throw new InvalidOperationException("must not be read"); });

            // Record.Exception wraps only StartRead, without Wait, so the refusal must be thrown
            // synchronously rather than through the task.
            Assert.IsType<ArgumentOutOfRangeException>(Record.Exception(new Action(() => reader.StartRead(new InterfaceFake<IBuffer<byte>>().Object, 0, 257))));
            Assert.Empty(_volume.Calls);
        }
    }
}
