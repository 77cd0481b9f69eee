// Stand-in for the virtual machine builders of the export targets (the libraries that create the machine on a Hyper-V
// host through its WMI and writes its VHD(X) files, on an ESXi server or vCenter through the vSphere API and VDDK, in
// VMware Workstation and VirtualBox folders as VMDK/VDI files, in Azure page blobs and as EC2 instances). None of them
// can be had here: opening or creating a machine on any target is refused (NotSupportedException naming the target),
// so an export job runs its checks, locks and prepares its recovery points, then fails saying why.
namespace Replay.Common.Implementation.Virtualization
{
    using System;
    using System.Globalization;
    using System.Threading;
    using Replay.Common.Contracts.Cloud.Credentials;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Virtualization;

    public class VirtualMachineBuilderFactory : IVirtualMachineBuilderFactory
    {
        public IVirtualMachineBuilder Attach(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters parameters, AgentMetadata agentMetadata, CloudCredentials cloudCredentials)
        {
            throw Refuse(location);
        }

        public IVirtualMachineBuilder Create(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters parameters, AgentMetadata agentMetadata, CloudCredentials cloudCredentials)
        {
            throw Refuse(location);
        }

        private static NotSupportedException Refuse(IVirtualMachineLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException("location");
            }

            return new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                "No virtual machine can be written to '{0}': the builder of {1} machines is not available on this Core.", location.Description, location.GetType().Name.Replace("VirtualMachineLocation", string.Empty)));
        }
    }
}
