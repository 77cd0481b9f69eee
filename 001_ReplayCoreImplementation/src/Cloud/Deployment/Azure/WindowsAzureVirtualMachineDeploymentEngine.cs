/*
 * Runs the Azure deployment as ordered steps that share three disk lists. Prepare fills
 * _sourceDisks from the source folder. StartDeploy copies each disk, registers each copy and
 * creates the machine. EndDeploy polls until the machine runs, and Revert deletes what StartDeploy
 * recorded. Prepare must run before StartDeploy, which reads _sourceDisks and takes the first
 * registered disk as the system disk. The copied and registered lists gain one entry per finished
 * step, so a cancel or failure part way leaves exactly the work done so far for Revert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Logging;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Deploys a machine exported to Azure: its disks (*.vhd blobs of the source folder, disk0 first: the system disk)
    /// are copied into the target container's folder of the machine's name, registered as disks of the subscription,
    /// and a virtual machine of the chosen size is created on them in the cloud service's production slot.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDeploymentEngine : ICloudVirtualMachineDeploymentEngine
    {
        private const string VhdExtension = ".vhd";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;
        private readonly IWindowsAzurePageBlobManager _blobManager;
        private readonly IAzureComputeManagementClientWrapper _computeClient;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Holds the source blob names in system-disk-first order. Prepare fills it, and
        /// StartDeploy and RemoveSourceContainerDisks read it.
        /// </summary>
        private readonly List<string> _sourceDisks = new List<string>();
        /// <summary>
        /// Target blob names and registered disk names are added only after each copy or
        /// registration returns, so Revert never deletes something that was not made.
        /// </summary>
        private readonly List<string> _copiedDisks = new List<string>();
        private readonly List<string> _registeredDisks = new List<string>();

        public WindowsAzureVirtualMachineDeploymentEngine(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
            IWindowsAzurePageBlobManager blobManager, IAzureComputeManagementClientWrapper computeClient, CancellationToken cancellationToken)
        {
            _configuration = configuration;
            _blobManager = blobManager;
            _computeClient = computeClient;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Set only after CreateVirtualMachineDeployment returns; if that call throws, the flag
        /// stays false.
        /// </summary>
        public bool IsVirtualMachineCreated { get; private set; }

        public void Prepare()
        {
            if (string.IsNullOrEmpty(_configuration.RoleSize))
                throw new InvalidOperationException("The size of the virtual machine to deploy is not given");

            var source = _configuration.GetFullSourceVirtualMachineDisksLocation();
            // Sorting by length and then by name puts disk2 before disk10. 'disk10.vhd' is longer
            // than 'disk2.vhd', while a plain name sort would place it first.
            _sourceDisks.AddRange(_blobManager.ListBlobs(new StorageAccountLocalPath { ContainerName = source.ContainerName, FolderName = source.FolderName })
                .Values
                .Where(name => name.EndsWith(VhdExtension, StringComparison.OrdinalIgnoreCase))
                .OrderBy(name => name.Length)
                .ThenBy(name => name, StringComparer.OrdinalIgnoreCase));
            if (_sourceDisks.Count == 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "There are no exported disks in '{0}'", source));
            }
        }

        public void StartDeploy()
        {
            var target = _configuration.GetFullTargetVirtualMachineDisksLocation();
            var diskUris = new List<Uri>();
            foreach (var sourceDisk in _sourceDisks)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                // Only the file name after the last '/' is kept, so 'exports/vm1/disk0.vhd' lands
                // as the target folder plus '/disk0.vhd'. A name without '/' gives LastIndexOf -1
                // and is kept whole.
                var targetBlob = target.FolderName + "/" + sourceDisk.Substring(sourceDisk.LastIndexOf('/') + 1);
                _logger.Debug("Copying disk '{0}' to '{1}/{2}'", sourceDisk, target.ContainerName, targetBlob);
                diskUris.Add(_blobManager.CopyBlob(_configuration.SourceContainer, sourceDisk, target.ContainerName, targetBlob));
                _copiedDisks.Add(targetBlob);
            }

            // Registration starts only after every copy has succeeded. Disk i is named from the
            // machine name, for example 'vm1-disk0', and only index 0 passes true, marking the
            // system disk.
            for (var i = 0; i < diskUris.Count; i++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var diskName = string.Format(CultureInfo.InvariantCulture, "{0}-disk{1}", _configuration.VirtualMachineName, i);
                _computeClient.AddDisk(diskName, diskUris[i], i == 0);
                _registeredDisks.Add(diskName);
            }

            _cancellationToken.ThrowIfCancellationRequested();
            // _registeredDisks[0] is the system disk and the rest become data disks. An empty list
            // would throw here, which Prepare rules out by rejecting an empty source.
            _computeClient.CreateVirtualMachineDeployment(_configuration.CloudServiceName, _configuration.VirtualMachineName,
                _configuration.RoleSize, _registeredDisks[0], _registeredDisks.Skip(1).ToList());
            IsVirtualMachineCreated = true;
        }

        /// <summary>
        /// Waits until the cloud service's production deployment runs the machine.
        /// </summary>
        public void EndDeploy()
        {
            // The loop has no time limit. It ends only when the production deployment is Running
            // and lists the machine's role name, or when the token is cancelled.
            while (true)
            {
                var deployment = _computeClient.GetDeploymentBySlot(_configuration.CloudServiceName, "Production");
                if (deployment != null && string.Equals(deployment.Status, "Running", StringComparison.OrdinalIgnoreCase)
                    && deployment.RoleNames != null && deployment.RoleNames.Contains(_configuration.VirtualMachineName))
                {
                    return;
                }
                // WaitOne returns true only when the token is cancelled. So this waits up to 15
                // seconds between polls and throws at once on cancel.
                if (_cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(15)))
                    _cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Undoes what a deployment that created no machine left: the disk registrations and the copied disks.
        /// </summary>
        public void Revert()
        {
            // Each list is cleared only after all its deletes succeed, so a second Revert does
            // nothing. A throw from one delete leaves that list in place, including the entries
            // already deleted.
            foreach (var diskName in _registeredDisks)
                _computeClient.DeleteDisk(diskName);
            _registeredDisks.Clear();

            var target = _configuration.GetFullTargetVirtualMachineDisksLocation();
            foreach (var blob in _copiedDisks)
                _blobManager.DeleteBlob(target.ContainerName, blob);
            _copiedDisks.Clear();
        }

        public void RemoveSourceContainerDisks()
        {
            // Deletes the source blobs by the names Prepare listed; the copies in the target
            // container are left alone.
            foreach (var sourceDisk in _sourceDisks)
                _blobManager.DeleteBlob(_configuration.SourceContainer, sourceDisk);
        }
    }
}
