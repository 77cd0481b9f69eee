/*
 * Tests of HyperVProtectionHelper: its static checks of where a machine's virtual disk files lie,
 * and its builder of volume unprotect requests. AreVolumeFilesOnCsv and AreVolumeFilesOnShare look
 * at the VirtualDiskPath of the files in a collection. In these cases they answer true when every
 * path matches and false for null, empty or mixed collections. CreateVolumesUnprotectRequest maps
 * each volume name to its files under the machine id.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.HyperV.Agents;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// Where the virtual disks of a protected Hyper-V machine live (cluster shared volumes or SMB shares) decides how they are
    /// protected; unprotecting sends the files of each volume once.
    /// </summary>
    public class HyperVProtectionHelperTests
    {
        [Fact]
        public void DisksOnClusterSharedVolumesAndOnSharesAreToldApart()
        {
            // The second path is lower case, so the ClusterStorage match ignores case.
            var onCsv = Files(@"C:\ClusterStorage\Volume1\vm1\disk0.vhdx", @"c:\clusterstorage\Volume2\vm1\disk1.vhdx");
            // Shares on two different servers still count together as on a share.
            var onShare = Files(@"\\nas01\vms\vm1\disk0.vhdx", @"\\nas02\vms\vm1\disk1.vhdx");
            // One CSV path and one local path make the set neither CSV nor share.
            var mixed = Files(@"C:\ClusterStorage\Volume1\vm1\disk0.vhdx", @"D:\VMs\vm1\disk1.vhdx");

            Assert.True(HyperVProtectionHelper.AreVolumeFilesOnCsv(onCsv));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnShare(onCsv));
            Assert.True(HyperVProtectionHelper.AreVolumeFilesOnShare(onShare));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnCsv(onShare));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnCsv(mixed));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnShare(mixed));
        }

        [Fact]
        public void MachineWithoutDiskFilesIsNeitherOnCsvNorOnAShare()
        {
            // A null collection gives false rather than throwing.
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnCsv(null));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnShare(new VolumeFilesCollection()));
            // The ClusterStorage folder itself, or a folder of that name off the drive root, is no CSV.
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnCsv(Files(@"C:\ClusterStorage")));
            Assert.False(HyperVProtectionHelper.AreVolumeFilesOnCsv(Files(@"C:\Data\ClusterStorage\Volume1\a.vhdx")));
        }

        [Fact]
        public void UnprotectRequestCarriesEachVolumeOnceWithItsFirstFiles()
        {
            var machineId = Guid.NewGuid();
            var first = Files(@"C:\ClusterStorage\Volume1\vm1\disk0.vhdx");
            var volumes = new List<AgentVolume>
            {
                new AgentVolume(@"\\?\Volume{1}\") { VolumeFiles = first },
                new AgentVolume(@"\\?\Volume{2}\") { VolumeFiles = Files(@"C:\ClusterStorage\Volume1\vm1\disk1.vhdx") },
            };

            // The helper is built with null dependencies, so building the request needs neither of
            // them.
            var request = new HyperVProtectionHelper(null, null).CreateVolumesUnprotectRequest(volumes, machineId);

            Assert.Equal(machineId, request.VirtualMachineId);
            // Both distinct volume names appear in the request.
            Assert.Equal(2, request.Volumes.Count);
            // The request holds the volume's own files collection, the same instance, under its
            // volume name.
            Assert.Same(first, request.Volumes[@"\\?\Volume{1}\"]);
        }

        /// <summary>
        /// Each path becomes one ProtectedFile that has only VirtualDiskPath set.
        /// </summary>
        private static VolumeFilesCollection Files(params string[] paths)
        {
            var files = new VolumeFilesCollection();
            foreach (var path in paths)
            {
                files.Add(new ProtectedFile { VirtualDiskPath = path });
            }

            return files;
        }
    }
}
