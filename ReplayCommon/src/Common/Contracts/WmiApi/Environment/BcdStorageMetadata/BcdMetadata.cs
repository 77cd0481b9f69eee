using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata
{
    /// <summary>
    /// The entries of the boot configuration of a machine that a restore must point at the
    /// restored volumes: the recovery environment and the memory diagnostic.
    /// </summary>
    [DataContract(Name = "bcdMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BcdMetadata
    {
        [DataMember(Name = "recoveryVolumeMetadata", Order = 1)]
        public BcdDeviceMetadata RecoveryVolumeMetadata { get; set; }

        [DataMember(Name = "memoryDiagnosticMetadata", Order = 2)]
        public BcdDeviceMetadata MemoryDiagnosticMetadata { get; set; }

        /// <summary>
        /// A copy whose device entries are copies too, so remapping them leaves this one as it is.
        /// </summary>
        public BcdMetadata Copy()
        {
            return new BcdMetadata
            {
                RecoveryVolumeMetadata = RecoveryVolumeMetadata == null ? null : RecoveryVolumeMetadata.Copy(),
                MemoryDiagnosticMetadata = MemoryDiagnosticMetadata == null ? null : MemoryDiagnosticMetadata.Copy()
            };
        }
    }
}
