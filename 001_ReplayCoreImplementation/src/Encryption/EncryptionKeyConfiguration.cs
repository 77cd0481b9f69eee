/*
 * Holds one encryption key's settings as a plain data contract, each property serialized under a
 * fixed lowercase member name independent of its C# name.
 */
namespace Replay.Core.Implementation.Encryption
{
	using System;
	using System.Runtime.Serialization;
	using Replay.Core.Contracts.Encryption;
	using Replay.ServiceHost.Contracts.Configuration;

	/// <summary>
	/// Both attributes are present, so the type works with data contract serializers and with
	/// serializers that need the Serializable flag; renaming the contract name or namespace changes
	/// the serialized form.
	/// </summary>
	[Serializable]
	[DataContract( Name = "encryptionKeyConfiguration", Namespace = "http://backupvendor.example/management/api/2010/05" )]
	public class EncryptionKeyConfiguration
	{
		[DataMember( Name = "id" )]
		public string Id { get; set; }

		[DataMember( Name = "status" )]
		public EncryptionKeyStatus Status { get; set; }

		[DataMember( Name = "name" )]
		public string Name { get; set; }

		[DataMember( Name = "encryptedKey" )]
		public string EncryptedKey { get; set; }

		/// <summary>
		/// The only member here marked as an encrypted configuration item.
		/// </summary>
		[EncryptedConfigurationItem]
		[DataMember( Name = "encryptedPassphrase" )]
		public string EncryptedPassphrase { get; set; }

		[DataMember( Name = "temporaryEncryptedPassphraseExpiration" )]
		public long TemporaryEncryptedPassphraseExpiration { get; set; }

		[DataMember( Name = "comment" )]
		public string Comment { get; set; }
	}
}
