/*
 * Abstract base for provisioning plan inputs: a CreateWinBackupVirtualDisk flag, a repository
 * create-or-extend request, a desired virtual standby disk size and an EnableExceptions flag.
 */
using Replay.Core.Contracts.Appliance.Ftbu;

namespace Replay.Core.Implementation.Appliance.Ftbu
{
    public abstract class ProvisioningPlanParametersBase
    {
        protected ProvisioningPlanParametersBase()
        {
            // Defaults the desired size to the largest ulong value and leaves exceptions off.
            VirtualStandbyDesiredDiskSize = ulong.MaxValue;
            EnableExceptions = false;
        }

        public bool CreateWinBackupVirtualDisk { get; set; }
        public RepositoryCreationOrExtendRequest RepositoryRequest { get; set; }
        public ulong VirtualStandbyDesiredDiskSize { get; set; }
        public bool EnableExceptions { get; set; }
    }
}
