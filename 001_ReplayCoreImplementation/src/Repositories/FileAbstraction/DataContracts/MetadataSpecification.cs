/*
 * Data contract for a named item, holding its created and modified timestamps and a dictionary of
 * custom metadata.
 */
using Replay.Core.Contracts.Repositories.FileAbstraction;
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    [DataContract(Name = "metadata", Namespace = "http://backup-service.example/management/api/2010/05")]
    public class MetadataSpecification
    {
        public MetadataSpecification()
        {
            CustomMetadata = new CustomMetadataDictionary();
        }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "created", Order = 2)]
        public DateTimeOffset Created { get; set; }

        [DataMember(Name = "modified", Order = 3)]
        public DateTimeOffset Modified { get; set; }

        /// <summary>
        /// The private setter lets callers change entries but not replace the dictionary. The
        /// constructor gives it an empty starting value.
        /// </summary>
        [DataMember(Name = "custom", Order = 4)]
        public CustomMetadataDictionary CustomMetadata { get; private set; }
    }
}
