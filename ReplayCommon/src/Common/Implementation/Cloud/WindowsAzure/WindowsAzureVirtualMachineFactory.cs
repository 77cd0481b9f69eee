/*
 * Attaches to a machine that an export left in Azure storage. It lists the blobs directly in the
 * location's container folder and keeps those whose names end in .vhd or .xml. The kept names go,
 * together with the same blob manager, to a WindowsAzureVirtualMachine, whose Remove deletes
 * exactly those blobs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// Opens the machine an export to Azure left in a container folder: the folder's *.vhd and *.xml blobs.
    /// </summary>
    public class WindowsAzureVirtualMachineFactory : IWindowsAzureVirtualMachineFactory
    {
        /// <summary>
        /// Compared case-insensitively against the end of each name: "f/disk0.VHD" is kept and
        /// "f/disk0.vhd.tmp" is dropped.
        /// </summary>
        private static readonly string[] MachineFileExtensions = { ".vhd", ".xml" };

        private readonly IWindowsAzurePageBlobManagerFactory _pageBlobManagerFactory;

        public WindowsAzureVirtualMachineFactory(IWindowsAzurePageBlobManagerFactory pageBlobManagerFactory)
        {
            _pageBlobManagerFactory = pageBlobManagerFactory;
        }

        public IVirtualMachine Attach(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata,
            WindowsAzureCredentials credentials, CancellationToken cancellationToken)
        {
            // A null DisksLocation is reported as a null location argument.
            if (location == null || location.DisksLocation == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            var blobManager = _pageBlobManagerFactory.Create(credentials, cancellationToken);
            var disksLocation = location.DisksLocation;
            var blobNames = blobManager.ListBlobs(new StorageAccountLocalPath { ContainerName = disksLocation.ContainerName, FolderName = disksLocation.FolderName })
                .Values
                .Where(name => MachineFileExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // An empty folder or a missing container (ListBlobs then returns nothing) fails here,
            // so an attached machine never holds zero blobs.
            if (blobNames.Count == 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "No exported virtual machine in '{0}/{1}'.", disksLocation.ContainerName, disksLocation.FolderName));
            }

            // The names keep their folder prefix, which is the form that DeleteBlob expects.
            return new WindowsAzureVirtualMachine(blobManager, disksLocation.ContainerName, blobNames);
        }
    }
}
