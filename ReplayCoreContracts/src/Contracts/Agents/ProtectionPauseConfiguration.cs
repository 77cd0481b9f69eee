using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Transfer;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Agents
{
    [DataContract(Name = "protectionPauseConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProtectionPauseConfiguration
    {
        [DataMember(Name = "pauseType")]
        public ProtectionPauseType PauseType { get; set; }

        [DataMember(Name = "pausedTimestamp")]
        public DateTime PausedTimestamp { get; set; }

        [DataMember(Name = "pausedUntilUpgrade")]
        public bool PausedUntilUpgrade { get; set; }
    }
}
