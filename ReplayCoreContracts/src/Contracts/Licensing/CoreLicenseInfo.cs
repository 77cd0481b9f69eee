using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The licence info of the Core.
    /// </summary>
    [DataContract(Name = "coreLicenseInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreLicenseInfo
    {
        /// <summary>
        /// Gets or sets the group key of the Core, or null when none is specified.
        /// </summary>
        [DataMember(Name = "groupKey")]
        public string GroupKey { get; set; }
    }
}
