/*
 * Extra facts about the Core, sent as CorePhoneHomeData.ExtendedMetadata: virtualization, an
 * encryption key number, per-repository sizes and job outcomes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    [DataContract(Name = "CoreExtendedMetadata", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public class CoreExtendedMetadata
    {
        [DataMember]
        public bool IsVirtualized { get; set; }

        [DataMember]
        public VirtualHostTypeDefinition VirtualHostType { get; set; }

        [DataMember]
        public int EncryptionKeyNumber { get; set; }

        /// <summary>
        /// Both sequences are declared as IEnumerable, so any sequence can be assigned, including a
        /// lazy query, which is enumerated when the contract is serialized.
        /// </summary>
        [DataMember]
        public IEnumerable<RepositoryMetadata> RepositoriesMetadata { get; set; }

        [DataMember]
        public IEnumerable<CoreJobExecutionResult> CoreJobExecutionResults { get; set; }
    }
}
