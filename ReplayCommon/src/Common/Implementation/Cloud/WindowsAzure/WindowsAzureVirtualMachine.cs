using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// A machine exported to Azure: the virtual disks (*.vhd) and settings (*.xml) blobs in the folder of a container.
    /// </summary>
    public class WindowsAzureVirtualMachine : IVirtualMachine
    {
        private readonly IWindowsAzurePageBlobManager _blobManager;
        private readonly string _containerName;
        private readonly IList<string> _blobNames;

        public WindowsAzureVirtualMachine(IWindowsAzurePageBlobManager blobManager, string containerName, IList<string> blobNames)
        {
            _blobManager = blobManager;
            _containerName = containerName;
            _blobNames = blobNames;
        }

        public void Remove()
        {
            foreach (string blobName in _blobNames)
            {
                _blobManager.DeleteBlob(_containerName, blobName);
            }
        }

        public void Dispose()
        {
        }
    }
}
