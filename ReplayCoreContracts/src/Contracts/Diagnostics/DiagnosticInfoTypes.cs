/*
 * Flags choosing what CollectDiagnosticInfoJobRequest gathers; None asks for nothing.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Diagnostics
{
    [Flags]
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public enum DiagnosticInfoTypes
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        RepositoriesStructure = 1
    }
}
