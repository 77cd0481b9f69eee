/*
 * Turns a core or an agent license check request into a sequence of license state notifications,
 * which may hold several entries or none.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Implementation.Licensing
{
    public interface ILicenseNotificationGenerator
    {
        #region Methods

        IEnumerable<LicenseStatesNotification> GetNotifications(CoreLicenseCheckRequest request);
        IEnumerable<LicenseStatesNotification> GetNotifications(AgentLicenseCheckRequest request);

        #endregion
    }
}
