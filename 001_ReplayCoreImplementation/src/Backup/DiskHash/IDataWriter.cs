/*
 * Declares a disposable store of key–value items addressed by integer location: appending returns
 * a location, items can be rewritten or read there, and record changes raise an event.
 */
using System;

namespace Replay.Core.Implementation.Backup.DiskHash
{
    public interface IDataWriter<TKey, TValue> : IDisposable where TKey : struct
    {
        event EventHandler<DataWriterEventArgs> RecordChange;

        ulong Count { get; }

        int Size { get; set; }

        void Initialize(int size);

        int Write(DataItem<TKey, TValue> keyValue);

        void Write(int location, DataItem<TKey, TValue> keyValue);

        DataItem<TKey, TValue> Read(int location);

        void Flush();
    }
}
