using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A snapshot of a virtual machine.
    /// </summary>
    public interface IEsxSnapshot
    {
        /// <summary>
        /// The managed object reference value of the snapshot.
        /// </summary>
        string Id { get; }

        string Name { get; }

        DateTime CreateTime { get; }

        /// <summary>
        /// True if the guest file systems were quiesced for the snapshot.
        /// </summary>
        bool IsQuiesced { get; }
    }
}
