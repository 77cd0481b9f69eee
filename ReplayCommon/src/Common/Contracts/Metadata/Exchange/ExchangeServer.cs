using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The Exchange server of an agent: its version, clustering, install and data paths and its
    /// databases (storage groups for Exchange 2007, mail stores for later versions).
    /// </summary>
    [KnownType(typeof(ExchangeDatabaseAvailabilityGroup))]
    [DataContract(Name = "exchangeServer", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeServer : ExchangeServerBase
    {
        public ExchangeServer()
        {
            MailStores = new List<MailStore>();
            LegacyStorageGroups = new List<LegacyStorageGroup>();
        }

        [DataMember(Name = "version")]
        public ExchangeServerVersion Version { get; set; }

        [DataMember(Name = "clusterType")]
        public ExchangeClusterType ClusterType { get; set; }

        [DataMember(Name = "installPath")]
        public string InstallPath { get; set; }

        [DataMember(Name = "installVolume")]
        public VolumeName InstallVolume { get; set; }

        [DataMember(Name = "displayInstallPath")]
        public string DisplayInstallPath { get; set; }

        [DataMember(Name = "dataPath")]
        public string DataPath { get; set; }

        [DataMember(Name = "dataVolume")]
        public VolumeName DataVolume { get; set; }

        [DataMember(Name = "displayDataPath")]
        public string DisplayDataPath { get; set; }

        [DataMember(Name = "mailStores")]
        public List<MailStore> MailStores { get; set; }

        [DataMember(Name = "legacyStorageGroups")]
        public List<LegacyStorageGroup> LegacyStorageGroups { get; set; }

        /// <summary>
        /// Set when the agent could read that Exchange is installed but not all of its databases.
        /// </summary>
        [DataMember(Name = "metadataError")]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
