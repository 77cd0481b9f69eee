/*
 * Serializable request for a checksum check of a recovery point's Exchange databases; it adds
 * nothing to the shared database-check request fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Exchange;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    [DataContract(Name = "checksumCheckJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class ChecksumCheckJobRequest : DatabaseCheckJobRequestBase
    {
    }
}
