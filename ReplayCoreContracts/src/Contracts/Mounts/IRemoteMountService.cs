/*
 * Contract for tracking volume images mounted on other machines through the Core: mounts are
 * registered with AddRemoteMountItem, listed, and disconnected one at a time by item id or in bulk
 * by agent or repository.
 */
namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Mounts;

    /// <summary>
    /// The volume images mounted on other machines through the Core.
    /// </summary>
    public interface IRemoteMountService
    {
        void AddRemoteMountItem(RemoteMountAddRequest request);

        void Disconnect(Guid remoteMountItemId);

        void DisconnectAll();

        void DisconnectAll(Guid agentId);

        void DisconnectAllForRepository(Guid repositoryId);

        IEnumerable<IRemoteMountItem> GetRemoteMounts();

        IEnumerable<IRemoteMountItem> GetRemoteMounts(Guid agentId);

        void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds);
    }
}
