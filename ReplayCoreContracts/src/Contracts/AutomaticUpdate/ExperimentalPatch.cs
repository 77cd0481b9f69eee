using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// An installed experimental patch that an update does not take in.
    /// </summary>
    [DataContract(Name = "experimentalPatch", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExperimentalPatch
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
