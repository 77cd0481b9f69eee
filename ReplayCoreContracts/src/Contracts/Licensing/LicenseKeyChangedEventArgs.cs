using System;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// Data of a change of the group key.
    /// </summary>
    public class LicenseKeyChangedEventArgs : EventArgs
    {
        public LicenseKeyChangedEventArgs(string newGroupKey)
        {
            NewGroupKey = newGroupKey;
        }

        /// <summary>
        /// Gets the group key now in force.
        /// </summary>
        public string NewGroupKey { get; private set; }
    }
}
