/*
 * Creates or opens a native RPFS file on the native volume behind a DedupeVolume. It then wraps
 * that file in an RpfsFile together with the volume and the recovery point file system. Both
 * methods dispose the native file if the wrapping throws.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
	using Contracts.DedupeVolumeManager;
	using NativeWrapper.DedupeVolumeManager;

	/// <summary>
	/// A factory to create/open RPFS files.
	/// </summary>
	public class RpfsFileFactory : IRpfsFileFactory
	{
		/// <inheritdoc cref="IRpfsFileFactory.Create"/>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "It is ok")]
		public IRpfsFileInternal Create(IDedupeVolumeInternal volume, IRecoveryPointFileSystemInternal recoveryPointFileSystem, ulong size)
		{
			// The cast requires the volume to be a DedupeVolume; any other IDedupeVolumeInternal
			// throws InvalidCastException before a native file is created.
			NativeWrapper.DedupeVolumeManager.RpfsFile rpfsFile = NativeWrapper.DedupeVolumeManager.RpfsFile.Create(((DedupeVolume)volume).NativeDedupeVolume, size);

			try
			{
				return new RpfsFile(volume, recoveryPointFileSystem, rpfsFile);
			}
			catch
			{
				// The native file is released only on failure; on success the returned RpfsFile
				// holds it, and it is not disposed here.
				rpfsFile.Dispose();
				throw;
			}
		}

		/// <inheritdoc cref="IRpfsFileFactory.Open"/>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
			Justification = "It is ok")]
		public IRpfsFileInternal Open(IDedupeVolumeInternal volume, IRecoveryPointFileSystemInternal recoveryPointFileSystem, ulong fileId)
		{
			NativeWrapper.DedupeVolumeManager.RpfsFile rpfsFile = NativeWrapper.DedupeVolumeManager.RpfsFile.Open(((DedupeVolume)volume).NativeDedupeVolume, fileId);
			
			try
			{
				return new RpfsFile(volume, recoveryPointFileSystem, rpfsFile);
			}
			catch
			{
				rpfsFile.Dispose();
				throw;
			}
		}
	}
}
