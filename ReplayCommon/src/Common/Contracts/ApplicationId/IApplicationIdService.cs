using System;

namespace Replay.Common.Contracts.ApplicationId
{
    /// <summary>
    /// The lasting id of this Core installation.
    /// </summary>
    public interface IApplicationIdService
    {
        Guid CoreId { get; }
    }
}
