using System;
using System.Runtime.Serialization;

namespace Cloud.Common.Contracts.Commands
{
    /// <summary>
    /// How far a command of the cloud has got.
    /// </summary>
    [Serializable]
    [DataContract(Name = "commandProgress", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(SimpleCommandProgress))]
    public class CommandProgress
    {
    }
}
