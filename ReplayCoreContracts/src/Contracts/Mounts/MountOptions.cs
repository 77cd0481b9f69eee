namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The options of mounts on the Core.
    /// </summary>
    [DataContract]
    public class MountOptions
    {
        /// <summary>
        /// Gets or sets the folder that mounts without a mount point of their own go under.
        /// </summary>
        [DataMember]
        public string DefaultMountPointBasePath { get; set; }
    }
}
