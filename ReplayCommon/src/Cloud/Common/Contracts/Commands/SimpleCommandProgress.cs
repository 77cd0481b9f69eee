using System;
using System.Runtime.Serialization;

namespace Cloud.Common.Contracts.Commands
{
    /// <summary>
    /// The progress of a command as a fraction of its work (0.25 is a quarter done).
    /// </summary>
    [Serializable]
    [DataContract(Name = "simpleCommandProgress", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SimpleCommandProgress : CommandProgress
    {
        [DataMember(Name = "progressPercentage")]
        public double ProgressPercentage { get; set; }
    }
}
