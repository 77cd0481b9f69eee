/*
 * Extends the implementation-dependent volume snapshot and custom metadata contracts for cloud
 * storage. It adds a volume image id, a total size in a ulong, a way to write a
 * CustomMetadataDictionary, three bitmap getters and a setter for the encryption key passphrase.
 */
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.CloudStorage
{
	public interface ICloudVolumeSnapshot :
		IImplementationDependentVolumeSnapshot,
		ICustomMetadata
	{
		string VolumeImageId { get; }

		ulong TotalSize { get; }

		void WriteCustomMetadata(Contracts.Repositories.FileAbstraction.CustomMetadataDictionary customMetadataDictionary);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It has to be a method")]
		IBitmap GetCumulativeBitmap();

		/// <summary>
		/// Unlike GetCumulativeBitmap and GetWritableBitmap, this getter takes a flag, so each
		/// caller chooses whether previous writes go into the returned bitmap.
		/// </summary>
		IBitmap GetIndividualBitmap(bool includePreviousWrites);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
		IBitmap GetWritableBitmap();

		void SetEncryptionKeyPassphrase(string passphrase);
	}
}
