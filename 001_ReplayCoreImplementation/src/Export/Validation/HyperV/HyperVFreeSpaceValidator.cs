/*
 * Checks that a Hyper-V export target has room for the volume images before export starts. On the
 * local host the virtual disks folder is checked directly by the base validator. For a remote
 * failover cluster, the free space reported by the cluster volume holding the folder is compared
 * with the expected export size. If the cluster reports no such figure, or the host is not a
 * cluster, the folder is created over WMI and shared, the base validator checks the share path,
 * and the share is then disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Export.Validation.MachineSettings;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation.HyperV
{
    public class HyperVFreeSpaceValidator : VirtualMachineFreeSpaceValidatorBase
    {
        /// <summary>
        /// Upper-case marker for Cluster Shared Volume paths. The location is upper-cased with the
        /// invariant culture before the Contains test, so any letter case in the original path
        /// matches.
        /// </summary>
        private const string ClusterStorage = ":\\CLUSTERSTORAGE\\";

        private readonly IWindowsFailoverClusterHelperFactory _failoverClusterHelperFactory;
        private readonly IHyperVRemoteLocationShareFactory _shareFactory;
        private readonly IIOFacade _ioFacade;
        private readonly IWmiWrapper _wmiWrapper;
        private readonly INetworkHelper _networkHelper;
        private readonly IHyperVVirtualMachineLocation _location;
        private readonly IEnumerable<IVolumeImage> _volumeImages;
        private string _targetPath;

        public HyperVFreeSpaceValidator(ICollection<IVolumeImage> volumeImages, IFreeSpaceRetriever freeSpaceRetriever, IIOFacade ioFacade, IWmiWrapper wmiWrapper,
            INetworkHelper networkHelper, IHyperVRemoteLocationShareFactory shareFactory, IHyperVVirtualMachineLocation location,
            IWindowsFailoverClusterHelperFactory failoverClusterHelperFactory)
            : base(volumeImages, freeSpaceRetriever)
        {
            _shareFactory = shareFactory;
            _ioFacade = ioFacade;
            _wmiWrapper = wmiWrapper;
            _networkHelper = networkHelper;
            _location = location;
            _volumeImages = volumeImages;
            _targetPath = location.VirtualDisksLocation;
            _failoverClusterHelperFactory = failoverClusterHelperFactory;
        }

        /// <summary>
        /// The iterator reads _targetPath only when it is enumerated. When base.Validate enumerates
        /// it after Validate has swapped in the share path, it therefore sees the share path and
        /// not the constructor value.
        /// </summary>
        protected override IEnumerable<string> TargetPaths
        {
            get { yield return _targetPath; }
        }

        public override void Validate()
        {
            IHyperVRemoteLocationShare netShare = null;

            try
            {
                if (!_networkHelper.IsLocalHost(_location.HyperVServerAddress))
                {
                    var failoverClusterHelper = _failoverClusterHelperFactory.Create(_location.HyperVServerAddress, _location.UserName, _location.Password, true);
                    if (failoverClusterHelper.IsCluster())
                    {
                        var clusService = _wmiWrapper.GetServiceInfo("ClusSvc");

                        var isServiceStarted = clusService != null && (clusService.State == State.Running && clusService.Started);
                        if (!isServiceStarted)
                        {
                            throw new ClusterServiceIsNotRunningException(ExportLocalization.ClusterServiceIsNotRunning);
                        }

                        var clusterInfo = failoverClusterHelper.GetSummaryInfo();

                        // Picks the first cluster disk that has a volume whose path is a
                        // case-insensitive prefix of the folder. For example, a volume at
                        // C:\ClusterStorage\Volume1 matches the folder
                        // C:\ClusterStorage\Volume1\VMs.
                        var clusterDisk = clusterInfo.Disks.FirstOrDefault(x => x.VolumeInfo.Any(y =>
                            !string.IsNullOrWhiteSpace(y.Path) && _location.VirtualDisksLocation.StartsWith(y.Path, StringComparison.OrdinalIgnoreCase)));

                        if (clusterDisk == null)
                        {
                            // No cluster disk matched. A path containing the cluster storage
                            // marker is rejected outright, while any other path falls through to
                            // the share check.
                            if (_location.VirtualDisksLocation.ToUpper(CultureInfo.InvariantCulture).Contains(ClusterStorage))
                            {
                                throw new NotEnoughSpaceException(ExportLocalization.ImpossibleToCheckFreeSpaceOnCSV);
                            }

                            // continuing directly by share
                        }
                        else
                        {
                            // When every volume reports zero free space this block is skipped and
                            // the share check runs instead.
                            if (clusterDisk.VolumeInfo.Any(x => x.FreeSpace != 0))
                            {
                                // Free space is summed over every volume of the matched disk, not
                                // only the matching one. For example, volumes with 10 GB and 5 GB
                                // free give 15 GB, and an expected size of 20 GB throws.
                                var freeSpace = clusterDisk.VolumeInfo.Sum(x => (long)x.FreeSpace);
                                var expectedSize = (long)GetExportExpectedSize(_volumeImages, string.Empty);

                                if (expectedSize > freeSpace)
                                {
                                    throw new NotEnoughSpaceException(ExportLocalization.ImpossibleToCheckFreeSpaceOnCSV);
                                }

                                // A cluster disk that passes ends validation here, so neither the
                                // share nor base.Validate is used.
                                return;
                            }

                            // continuing directly by share
                        }
                    }

                    netShare = CreateHyperVRemoteLocationShare(_location, _wmiWrapper);
                    _targetPath = netShare.CreateNetworkShareForRemoteLocation(_location.VirtualDisksLocation, false);
                }

                base.Validate();
            }
            finally
            {
                if (netShare != null)
                {
                    netShare.Dispose();
                }
            }
        }

        /// <summary>
        /// Sums the sizes of the disk files in the folder and returns 0 when the folder is missing
        /// or holds no matching file. The pattern is unanchored and is tested against whole paths,
        /// so names such as disk0.vhd, disk1.vhdx or disk2-snapshot.vhd all count.
        /// </summary>
        protected override ulong GetVirtualMachineCurrentSize(string targetPath)
        {
            if (!_ioFacade.Directory.Exists(targetPath))
            {
                return 0;
            }

            var disks = _ioFacade.Directory.EnumerateFiles(targetPath, "*")
                .Where(name => Regex.IsMatch(name, @"disk(\d+)(-snapshot)?.vhd")).ToList();

            return disks.Any()
                ? (ulong)disks.Select(file => new FileInfo(file).Length).Aggregate(0UL, (c, n) => c + (ulong)n)
                : 0;
        }

        /// <summary>
        /// Ignores the path and always shows the location description, so messages never show the
        /// temporary share path.
        /// </summary>
        protected override string GetUserFriendlyTargetPath(string targetPath)
        {
            return _location.Description;
        }

        /// <summary>
        /// Creates the virtual disks folder on the host through WMI and blocks, without
        /// cancellation, until that job finishes. The folder therefore exists before the returned
        /// share object is asked to share it.
        /// </summary>
        private IHyperVRemoteLocationShare CreateHyperVRemoteLocationShare(IHyperVVirtualMachineLocation hyperVLocation, IWmiWrapper wmiWrapper)
        {
            uint jobId = wmiWrapper.CreateFolder(hyperVLocation.VirtualDisksLocation, string.Empty);
            wmiWrapper.WaitProcess(jobId, CancellationToken.None);
            return _shareFactory.Create(hyperVLocation.HyperVServerAddress, hyperVLocation.UserName, hyperVLocation.Password, wmiWrapper);
        }
    }
}
