using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.ClientIdentification
{
    /// <summary>
    /// Who talks to the cloud storage service: a Core names itself by its Core id.
    /// </summary>
    [DataContract]
    public class ClientId
    {
        [DataMember]
        public string Id { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
