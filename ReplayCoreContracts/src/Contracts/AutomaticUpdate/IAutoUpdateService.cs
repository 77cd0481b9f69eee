using System;
using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// Automatic update of the Core: checks the update server for a newer version (nightly and on
    /// request) and installs it.
    /// </summary>
    public interface IAutoUpdateService
    {
        event EventHandler<NewUpdateEventArgs> UpdateFound;

        bool HasUpdates { get; }

        PrivacyPolicy PrivacyPolicy { get; }

        bool IsMajor { get; }

        DateTime LastCheck { get; }

        UpdateState State { get; }

        bool IsCoreServiceRestarting { get; }

        Version CurrentVersion { get; }

        bool CheckUpdates();

        void ForceUpgrade();
    }
}
