/*
 * Checks that a Hyper-V export target is usable: names and paths, no leftover disks or machine at
 * the target, and a writable location. Validate first rejects characters above code 255 for
 * virtual standby. When the Hyper-V server is the local host, it checks the disk folder directly
 * on the file system. For a remote server it asks Hyper-V over WMI whether a machine already uses
 * the location, then runs VerifyShareLocation. That method creates a temporary agent folder on the
 * host, shares it, and writes a test file through the share. It then does the same for the nearest
 * shareable ancestor of the disk location. DoForSubpaths drives both upward walks, and
 * VerifyPathIsWritable performs every write test.
 */
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Replay.Core.Implementation.Export.Validation.ExportLocation
{
    public class HyperVVirtualMachineLocationValidator : ValidatorBase
    {
        /// <summary>
        /// Matched against the upper-cased disk location. For example,
        /// "C:\ClusterStorage\Volume1\VMs" contains ":\CLUSTERSTORAGE", so the path counts as a
        /// cluster shared volume.
        /// </summary>
        private const string ClusterStorage = ":\\CLUSTERSTORAGE";
        /// <summary>
        /// Any character whose code is above 255 counts as non-ANSI in Validate.
        /// </summary>
        private const int MaxAnsiCode = 255;

        private readonly HyperVVirtualMachineLocation _exportLocation;
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
        private readonly IHyperVHelper _hyperVHelper;
        private readonly INetworkHelper _networkHelper;
        private readonly IIOFacade _ioFacade;
        private readonly IHyperVRemoteLocationShareFactory _shareFactory;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IWindowsFailoverClusterHelperFactory _failoverClusterHelperFactory;

        public HyperVVirtualMachineLocationValidator(HyperVVirtualMachineLocation exportLocation, IHyperVWmiConnectionFactory hyperVWmiConnectionFactory,
            IIOFacade ioFacade, IHyperVHelper hyperVHelper, INetworkHelper networkHelper, IHyperVRemoteLocationShareFactory shareFactory, IWmiWrapperFactory wmiWrapperFactory, IWindowsFailoverClusterHelperFactory failoverClusterHelperFactory)
        {
            _exportLocation = exportLocation;
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
            _ioFacade = ioFacade;
            _hyperVHelper = hyperVHelper;
            _networkHelper = networkHelper;
            _shareFactory = shareFactory;
            _wmiWrapperFactory = wmiWrapperFactory;
            _failoverClusterHelperFactory = failoverClusterHelperFactory;
        }

        public override void Validate()
        {
            // Despite their names, both flags are true when the string contains at least one
            // character above code 255.
            var isExistANSI = _exportLocation.VirtualDisksLocation.Any(c => c > MaxAnsiCode);
            var isNameIsANSI = _exportLocation.Name.Any(c => c > MaxAnsiCode);

            // Only virtual-standby exports reject such characters. The location is tested before
            // the name, so the message reports the location when both are bad.
            if (_exportLocation.IsVirtualStandBy && isExistANSI)
            {
                throw new ExportException(ExportLocalization.InvalidVirtualMachineLocation +
                                              Environment.NewLine + ExportLocalization.NameOrLocationNotContainsANSISymbols);
            }

            if (_exportLocation.IsVirtualStandBy && isNameIsANSI)
            {
                throw new ExportException(ExportLocalization.InvalidVirtualMachineName +
                                              Environment.NewLine + ExportLocalization.NameOrLocationNotContainsANSISymbols);
            }

            // Local server: files can be inspected directly, with no WMI or shares involved.
            if (_networkHelper.IsLocalHost(_exportLocation.HyperVServerAddress))
            {
                if (_ioFacade.Directory.Exists(_exportLocation.VirtualDisksLocation))
                {
                    // The patterns are not anchored and their dot is unescaped. So "disk0.vhd",
                    // "disk2-snapshot.vhdx" and "disk1-custommetadata.xml" all match anywhere in
                    // the enumerated path.
                    if (_ioFacade.Directory.EnumerateFiles(_exportLocation.VirtualDisksLocation, "*").Any(
                                name => Regex.IsMatch(name, "disk(\\d+)(-snapshot)?.vhd")
                                    || Regex.IsMatch(name, "disk(\\d+)-custommetadata.xml")))
                    {
                        throw new InvalidVMLocationException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVLocationAlreadyExists));
                    }
                }
                // Walks from the disk location up through its parents. The first folder that
                // already exists gets the write test, and the walk stops there. That directory is
                // also the path named in any error.
                DoForSubpaths(_exportLocation.VirtualDisksLocation, s =>
                {
                    if (_ioFacade.Directory.Exists(s))
                    {
                        VerifyPathIsWritable(s, s, _exportLocation.UserName);
                        return false;
                    }
                    return true;
                });
                // The remote WMI and share checks below are skipped for a local host.
                return;
            }

            var hyperVVersion = HyperVVersion.Unknown;
            // The Hyper-V version is passed as Unknown, since it is not known before connecting.
            var connection = _hyperVWmiConnectionFactory.Create(_exportLocation.HyperVServerAddress, _exportLocation.UserName, _exportLocation.Password, hyperVVersion);
            var existingVm = _hyperVHelper.FindExistingVirtualMachine(connection, _exportLocation.VirtualDisksLocation);
            // The found machine is disposed before throwing, so its handle is released on this
            // failure path.
            if (existingVm != null)
            {
                existingVm.Dispose();
                throw new InvalidVMLocationException(SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.HyperVLocationAlreadyExists));
            }

            VerifyShareLocation();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HyperVAgent", Justification = "Application name")]
        private void VerifyShareLocation()
        {
            var serverAddress = _exportLocation.HyperVServerAddress;
            // On a failover cluster, a cluster address is swapped for the address of the node that
            // owns the disk location. The following WMI calls and shares then target that node.
            var clusterHelper = _failoverClusterHelperFactory.Create(serverAddress, _exportLocation.UserName, _exportLocation.Password, true);
            var isCluster = clusterHelper.IsCluster();
            if (isCluster && clusterHelper.IsClusterAddress(serverAddress))
            {
                serverAddress = clusterHelper.GetOwnerNodeAddress(_exportLocation.VirtualDisksLocation, _wmiWrapperFactory);
            }
            var wmiWrapper = _wmiWrapperFactory.Create(serverAddress, _exportLocation.UserName, _exportLocation.Password, true);
            // Reads TEMP through WMI on the target host. For example, TEMP "C:\Windows\Temp" with
            // Port 8092 gives "C:\Windows\Temp\AppRecoveryHyperVAgent\8092".
            var tempPath = wmiWrapper.GetValue("TEMP");
            var remoteLocation = string.Format(CultureInfo.InvariantCulture, @"{0}\AppRecoveryHyperVAgent\{1}", tempPath, _exportLocation.Port);
            // Folder creation runs as a remote task. Waiting for it, with no way to cancel, makes
            // sure the folder exists before it is shared.
            var taskId = wmiWrapper.CreateFolder(remoteLocation, string.Empty);
            wmiWrapper.WaitProcess(taskId, CancellationToken.None);
            string localPathToShare;
            using (var remoteShare = _shareFactory.Create(serverAddress, _exportLocation.UserName, _exportLocation.Password, wmiWrapper))
            {
                try
                {
                    // The write test goes through the share path, while any error message shows
                    // the host-side remote folder.
                    localPathToShare = remoteShare.CreateNetworkShareForRemoteLocation(remoteLocation, false);
                    VerifyPathIsWritable(localPathToShare, remoteLocation, _exportLocation.UserName);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Unable to create directory for HyperVAgent on the remote server");
                    throw;
                }
                // A disk location on cluster shared volumes skips the ancestor check and the
                // validation ends here.
                if (isCluster && _exportLocation.VirtualDisksLocation.ToUpper(CultureInfo.InvariantCulture).Contains(ClusterStorage))
                    return;
                try
                {
                    var rootPath = _ioFacade.Path.GetPathRoot(_exportLocation.VirtualDisksLocation);
                    // Shares the deepest existing ancestor of the disk location, never the drive
                    // root such as "D:\", and tests that it can be written. A WmiShareException
                    // means that level could not be shared, so the walk moves to the parent. A
                    // failed write test is not caught here; it reaches the outer catch and is
                    // logged. If only the root is left, the walk ends without any test.
                    DoForSubpaths(_exportLocation.VirtualDisksLocation, s =>
                    {
                        if (!rootPath.Equals(s, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                localPathToShare = remoteShare.CreateNetworkShareForRemoteLocation(s, false);
                                VerifyPathIsWritable(localPathToShare, s, _exportLocation.UserName);
                                return false;
                            }
                            catch (WmiShareException)
                            {
                                return true;
                            }
                        }

                        return true;
                    });
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Unable to create directory for virtual machine on the remote server");
                    throw;
                }
            }
        }

        private void VerifyPathIsWritable(string pathToCheck, string remoteLocation, string userName)
        {
            // Retries random names until one does not exist, so an existing file is never
            // overwritten or deleted.
            string fileName;
            do
            {
                fileName = _ioFacade.Path.Combine(pathToCheck, Path.GetRandomFileName());
            } while (_ioFacade.File.Exists(fileName));
            try
            {
                // Creating and deleting an empty file proves write and delete access. Any failure,
                // including one from the delete, is wrapped in an InvalidOperationException. Its
                // localized message names remoteLocation and userName, and the original exception
                // is kept as the inner one.
                using (_ioFacade.File.CreateText(fileName))
                {
                }

                _ioFacade.File.Delete(fileName);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.ExportLocationWriteProtected, remoteLocation, userName), ex);
            }
        }

        /// <summary>
        /// Calls func on currentPath and then on each parent, stopping when func returns false or
        /// no parent remains. Trailing separators are trimmed first so the starting folder is
        /// itself visited. With System.IO.Path behaviour, "D:\VMs\New\" visits "D:\VMs\New",
        /// "D:\VMs", then "D:\".
        /// </summary>
        private void DoForSubpaths(string currentPath, Func<string, bool> func)
        {
            currentPath = currentPath.TrimEnd(Path.DirectorySeparatorChar);
            while (!string.IsNullOrWhiteSpace(currentPath))
            {
                if (!func(currentPath))
                    return;

                currentPath = _ioFacade.Path.GetDirectoryName(currentPath);
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
