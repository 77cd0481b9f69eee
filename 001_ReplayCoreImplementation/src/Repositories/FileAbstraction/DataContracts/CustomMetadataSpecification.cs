using System.Collections.Generic;
using System.Runtime.Serialization;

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
            CustomMetadata = new Dictionary<string, object>();
        }

        [DataMember]
        public Dictionary<string, object> CustomMetadata { get; set; }
    }
}
