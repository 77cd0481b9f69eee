/*
 * Data contract with no members; it serializes as an empty element and is kept as its own type
 * under its contract name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "o3EVolumeTransferParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EVolumeTransferParameters
    {
    }
}
