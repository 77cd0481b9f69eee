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
    [DataContract(Name = "agentCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentCredentials
    {
        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "passwordDecrypted")]
        public string PasswordDecrypted { get; set; }

        [DataMember(Name = "useCoreServiceCredentials")]
        public bool UseCoreServiceCredentials { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }
    }
}
