/*
 * Disposable reader that copies a length of data from an offset into a typed or untyped buffer.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.O3E
{
	internal interface IO3EJustAnotherLayerOfSnapshotDataFileReader : IDisposable
	{
		ulong Read(IBuffer<byte> buffer, ulong offset, ulong length);
		ulong Read(IBuffer buffer, ulong offset, ulong length);
	}
}
