/*
 * Exposes a VolumeSnapshotLoaded event and a cancellable Load that reports through a
 * ProgressCallback.
 */
using System;
using System.Threading;
using Replay.Common.Contracts;

namespace Replay.Core.Implementation.O3E
{
	internal interface IO3EVolumeSnapshotsLoader
	{
		event EventHandler<VolumeSnapshotsLoaderEventArgs> VolumeSnapshotLoaded;

		void Load(CancellationToken cancellationToken, ProgressCallback progressCallback);
	}
}
