using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// The kinds of Core state a persist job saves.
    /// </summary>
    [Flags]
    [DataContract(Name = "persistCoreStateDataKinds", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PersistCoreStateDataKinds
    {
        [EnumMember]
        None = 0,

        /// <summary>
        /// Size, used and free space of every repository.
        /// </summary>
        [EnumMember]
        RepositoriesUsage = 1
    }
}
