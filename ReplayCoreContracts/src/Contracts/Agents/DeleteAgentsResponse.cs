using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// The result of deleting several agents: the errors of those that could not be deleted.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DeleteAgentsResponse
    {
        [DataMember]
        public ServerError Error { get; set; }
    }
}
