using System;

namespace Replay.Core.Contracts.Licensing
{
    /// <summary>
    /// Data of a change of the privacy policy.
    /// </summary>
    public class PrivacyPolicyChangedEventArgs : EventArgs
    {
        public PrivacyPolicyChangedEventArgs(PrivacyPolicy newPrivacyPolicy)
        {
            NewPrivacyPolicy = newPrivacyPolicy;
        }

        /// <summary>
        /// Gets the privacy policy now in force.
        /// </summary>
        public PrivacyPolicy NewPrivacyPolicy { get; private set; }
    }
}
