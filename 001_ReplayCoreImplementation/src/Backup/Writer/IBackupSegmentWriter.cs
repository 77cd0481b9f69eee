/*
 * Writes volume images into backup segments. Write returns a WriteStatus that a caller can pass to
 * its next call, and completion is split between finishing one segment and finishing the whole
 * backup.
 */
using System;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Backup.Writer
{
	public interface IBackupSegmentWriter : IDisposable
	{
		Action<ulong> Progress { get; set; }

		uint IncrementalNumber { get; set; }

		void Initialize();

		WriteStatus Write(IVolumeImageInternal image, WriteStatus previousWriteStatus = null);

		void CompleteSegmentBackup();
		void CompleteBackup();
		void SwitchToO3EDR();
		void SwitchToO3EPhantom();
		void SwitchToDvm();
		void SwitchToBackup();
	}
}
