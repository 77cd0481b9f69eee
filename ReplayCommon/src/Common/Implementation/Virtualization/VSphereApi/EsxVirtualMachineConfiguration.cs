using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The configuration of a virtual machine as vSphere reports it.
    /// </summary>
    public class EsxVirtualMachineConfiguration
    {
        public EsxVirtualMachineConfiguration(VirtualMachineConfigInfo nativeConfig)
        {
            NativeConfig = nativeConfig;
        }

        public VirtualMachineConfigInfo NativeConfig { get; private set; }
    }
}
