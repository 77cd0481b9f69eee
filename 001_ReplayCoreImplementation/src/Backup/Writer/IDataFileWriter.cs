/*
 * Appends records to one data file. WriteRecord returns where the record landed and, through an
 * out parameter, how many bytes it wrote, while the flag says whether metadata is written with it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Backup.Writer
{
	public interface IDataFileWriter : IDisposable
	{
		string DataFileId { get; }
		[SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#", Justification = "I need it")]
		DataFileLocation WriteRecord(IBuffer<byte> data, RecordMetadata meta, bool shouldWriteMetadata, out long writtenDataSize);
		void MoveToEnd();
		void Flush();
	}
}
