using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Tells whether a machine runs Hyper-V: its Virtual Machine Management service (vmms) exists.
    /// </summary>
    public static class HyperVInstalledHelper
    {
        public const string VirtualMachineManagementServiceName = "vmms";

        public static bool IsHyperVInstalled(IWmiWrapper wmiWrapper)
        {
            return wmiWrapper.IsServiceExist(VirtualMachineManagementServiceName);
        }
    }
}
