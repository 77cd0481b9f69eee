namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// The encryption keys of a recovery point that are locked (whose passphrase the Core does not hold now).
    /// </summary>
    [DataContract]
    public class LockedKeysInfo
    {
        public LockedKeysInfo()
        {
            LockedKeys = new List<string>();
        }

        /// <summary>
        /// Gets or sets the names of the locked keys.
        /// </summary>
        [DataMember]
        public List<string> LockedKeys { get; set; }
    }
}
