// Stand-in for the client of the server's hardware management software (the status of the storage controllers and of the
// chassis). That software can't be had here: every question fails, and the appliance's hardware health stays unknown.
namespace Replay.Common.Implementation.Appliance.Physical.StorageObjects
{
    using System;
    using Replay.Common.Contracts.Appliance.Physical;
    using Replay.Common.Contracts.Appliance.Physical.StorageObjects;

    public class OpenManageCommunicationClient : IOpenManageCommunicationClient
    {
        private const string NotInstalledMessage = "The server's hardware management software is not installed";

        public OpenManageStorageControllerDetailsCollection GetStorageControllerDetails()
        {
            throw new InvalidOperationException(NotInstalledMessage);
        }

        public OpenManageStatus GetMainSystemChassisStatus()
        {
            throw new InvalidOperationException(NotInstalledMessage);
        }
    }
}
