/*
 * Creates the four record readers and writers over a stream: readers take an input stream and
 * writers an output stream, for record data and record metadata alike. Each returned object is
 * IDisposable, so callers dispose it when done.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Replication;
using System.IO;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public interface IReplicatedRecordReaderWriterFactory
    {
        IReplicatedRecordDataReader CreateStreamDataReader(Stream inputStream);

        IReplicatedRecordMetadataReader CreateStreamMetadataReader(Stream inputStream);

        IReplicatedRecordDataWriter CreateStreamDataWriter(Stream outputStream);

        IReplicatedRecordMetadataWriter CreateStreamMetadataWriter(Stream outputStream);
    }
}
