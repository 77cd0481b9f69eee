using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories.FileAbstraction;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts
{
    /// <summary>
    /// Named values kept beside a snapshot or an agent in its repository.
    /// </summary>
    [DataContract]
    public class CustomMetadataSpecification
    {
        public CustomMetadataSpecification()
        {
            CustomMetadata = new CustomMetadataDictionary();
        }

        [DataMember(Order = 1)]
        public CustomMetadataDictionary CustomMetadata { get; set; }
    }
}
