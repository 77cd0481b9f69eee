using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// How the repositories of the Core use the repository size the licence allows.
    /// </summary>
    [DataContract(Name = "repositoryUsageLicensingInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepositoryUsageLicensingInfo
    {
        /// <summary>Gets or sets the used share of the licensed size, in percent.</summary>
        [DataMember(Name = "percentUsed")]
        public double PercentUsed { get; set; }

        [DataMember(Name = "isSoftLimitEnforcedAndExceeded")]
        public bool IsSoftLimitEnforcedAndExceeded { get; set; }

        [DataMember(Name = "isHardLimitEnforcedAndExceeded")]
        public bool IsHardLimitEnforcedAndExceeded { get; set; }
    }
}
