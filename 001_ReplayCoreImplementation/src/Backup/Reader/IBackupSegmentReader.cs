/*
 * Reads a backup segment back during a restore. Initialize takes an incremental number, and data,
 * metadata or volume image info are then read per agent, id and epoch. IsLastSegment reports
 * whether this is the last segment, and two ulong callbacks report progress and downloaded
 * amounts.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackupStorage;

namespace Replay.Core.Implementation.Backup.Reader
{
	public interface IBackupSegmentReader : IDisposable
	{
		Action<ulong> Progress { get; set; }
		Action<ulong> Downloaded { get; set; }
		void Initialize(uint incrementalNumber);
		void Read(Guid agentId, Guid tevoId, uint epoch, IVolumeImageRawBuilder volumeImageRawBuilder);
		VolumeImageBackupMetadata ReadMetadata(Guid agentId, Guid tevoId, uint epoch);
		VolumeImageBackupInfo ReadVolumeImageInfo(Guid agentId, Guid volumeId, uint epoch);
		bool IsLastSegment();
		void SwitchToO3EDR();
		void SwitchToO3EPhantom();
		void SwitchToDvm();
	}
}
