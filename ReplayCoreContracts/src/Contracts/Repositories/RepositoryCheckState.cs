using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Result of the last integrity check of a repository.
    /// </summary>
    [DataContract]
    public enum RepositoryCheckState
    {
        [EnumMember] NotChecked,
        [EnumMember] CheckSuccessfull,
        [EnumMember] NoProblemsFound,
        [EnumMember] CheckFailed
    }
}
