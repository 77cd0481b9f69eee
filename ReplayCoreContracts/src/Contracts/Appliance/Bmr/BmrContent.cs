using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// A piece of the recovery (BMR) content of the appliance and whether it is there.
    /// </summary>
    [DataContract(Name = "bmrContent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BmrContent
    {
        [DataMember(Name = "sourceFileName")]
        public string SourceFileName { get; set; }

        [DataMember(Name = "isPresent")]
        public bool IsPresent { get; set; }
    }
}
