using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.RecoveryPoints
{
    /// <summary>
    /// What of a recovery point is chosen for an export.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointExportInfo
    {
        public RecoveryPointExportInfo()
        {
            SelectedVolumes = new StringCollection();
        }

        /// <summary>
        /// The GUID names of the volumes selected for the export.
        /// </summary>
        [DataMember]
        public StringCollection SelectedVolumes { get; set; }
    }
}
