using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// The answer to a change of the group key.
    /// </summary>
    [DataContract(Name = "changeGroupKeyResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ChangeGroupKeyResponse
    {
    }
}
