using System;
using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// A failed export: the message and error, and the export's location, agent and job.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ExportEventErrorDetailsInfo : ExportEventDetailsInfo
    {
        public ExportEventErrorDetailsInfo()
        {
        }

        public ExportEventErrorDetailsInfo(string message, ServerError error, string locationDescription, Guid agentId, Guid jobId, string agentDisplayName)
            : base(locationDescription, agentId, jobId)
        {
            Message = message;
            ErrorDetails = error;
            AgentDisplayName = agentDisplayName;
        }

        [DataMember]
        public string Message { get; set; }
    }
}
