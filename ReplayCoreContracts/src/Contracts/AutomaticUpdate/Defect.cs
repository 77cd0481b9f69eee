using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// A defect fixed by an installed patch.
    /// </summary>
    [DataContract(Name = "defect", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Defect
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
    }
}
