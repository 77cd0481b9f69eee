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

        [DataMember(Name = "version", Order = 1)]
        public ExchangeServerVersion Version { get; set; }

        [DataMember(Name = "clusterType", Order = 2)]
        public ExchangeClusterType ClusterType { get; set; }

        [DataMember(Name = "installPath", Order = 3)]
        public string InstallPath { get; set; }

        [DataMember(Name = "installVolume", Order = 4)]
        public VolumeName InstallVolume { get; set; }

        [DataMember(Name = "displayInstallPath", Order = 5)]
        public string DisplayInstallPath { get; set; }

        [DataMember(Name = "dataPath", Order = 6)]
        public string DataPath { get; set; }

        [DataMember(Name = "dataVolume", Order = 7)]
        public VolumeName DataVolume { get; set; }

        [DataMember(Name = "displayDataPath", Order = 8)]
        public string DisplayDataPath { get; set; }

        [DataMember(Name = "mailStores", Order = 9)]
        public List<MailStore> MailStores { get; set; }

        [DataMember(Name = "legacyStorageGroups", Order = 10)]
        public List<LegacyStorageGroup> LegacyStorageGroups { get; set; }

        /// <summary>
        /// Set when the agent could read that Exchange is installed but not all of its databases.
        /// </summary>
        [DataMember(Name = "metadataError", Order = 11)]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
