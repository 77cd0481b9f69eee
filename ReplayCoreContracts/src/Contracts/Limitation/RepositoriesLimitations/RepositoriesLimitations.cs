/*
 * Holds an edition's repository limits: an overall Enabled switch, a repository count cap and a
 * total size cap each behind its own flag, and whether DVM network and remote O3E repositories are
 * allowed. IsEnabled returns Enabled alone and does not combine it with the per-limit flags, so
 * those flags have to be read separately.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation.RepositoriesLimitations
{
    /// <summary>
    /// How many repositories, of what size and kind, an edition may have.
    /// </summary>
    [DataContract(Name = "repositoriesLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepositoriesLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "isNumberOfAllowedRepositoriesLimited")]
        public bool IsNumberOfAllowedRepositoriesLimited { get; set; }

        [DataMember(Name = "numberOfAllowedRepositories")]
        public uint NumberOfAllowedRepositories { get; set; }

        [DataMember(Name = "isRepositorySizeLimited")]
        public bool IsRepositorySizeLimited { get; set; }

        /// <summary>
        /// The same unsigned 64-bit type as the totals returned by IRepositorySizeCalculator.
        /// </summary>
        [DataMember(Name = "maxRepositoriesSizeAllowed")]
        public ulong MaxRepositoriesSizeAllowed { get; set; }

        [DataMember(Name = "isDvmNetworkRepositoryAllowed")]
        public bool IsDvmNetworkRepositoryAllowed { get; set; }

        /// <summary>
        /// False by default, so a new instance allows no remote O3E repository until this is set.
        /// </summary>
        [DataMember(Name = "isRemoteO3ERepositoryAllowed")]
        public bool IsRemoteO3ERepositoryAllowed { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
