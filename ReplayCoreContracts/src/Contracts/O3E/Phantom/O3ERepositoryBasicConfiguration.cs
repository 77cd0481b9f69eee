using System;
using System.Runtime.Serialization;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Core.Contracts.O3E.Phantom
{
    /// <summary>
    /// What every configuration of a repository on a storage server has: its name, comment and the
    /// low-level settings of its connection.
    /// </summary>
    [DataContract]
    public class O3ERepositoryBasicConfiguration
    {
        public O3ERepositoryBasicConfiguration()
        {
            LowLevelConfiguration = new O3ELowLevelConfiguration();
        }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public O3ELowLevelConfiguration LowLevelConfiguration { get; set; }
    }
}
