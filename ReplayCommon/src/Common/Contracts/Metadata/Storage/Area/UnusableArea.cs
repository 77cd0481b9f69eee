using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Area
{
    /// <summary>
    /// An Area tagged as an unusable span; it adds nothing to the offset and length.
    /// </summary>
    [DataContract(Name = "unusableArea", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UnusableArea : Area
    {
    }
}
