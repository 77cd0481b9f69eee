/*
 * Builds the filtration helper from fakes. Core metadata holds one address, there are no
 * repositories or replicated machines, and settings are default. The volume-path lookup keeps the
 * first three characters of a path. Repository paths go straight to the two selection methods, and
 * descriptors with and without the Core's address show when a volume is excluded. The Linux case
 * goes through the agents service of a started Core instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Settings;
using Replay.Core.Implementation.Agents;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Inspecting a machine before protecting it: a volume that holds a repository of this Core is not
    /// offered when the machine is the Core's own machine (its address is one of the Core's addresses).
    /// </summary>
    public class AgentVolumesFiltrationHelperTests
    {
        /// <summary>
        /// The only address in the fake Core metadata; a descriptor with this host counts as the
        /// Core's own machine.
        /// </summary>
        private const string CoreAddress = "10.20.30.40";

        [Fact]
        public void VolumeHoldingARepositoryIsSelectedWhenTheAgentIsTheCoresMachine()
        {
            var helper = CreateHelper();
            var volumes = new[] { Volume("C:\\"), Volume("E:\\") };

            // The fake lookup maps "E:\\Repository\\data" to "E:\\", which matches the mount point
            // of the second volume only.
            var selected = helper.SelectAgentVolumesContainingCoreRepositories(Descriptor(CoreAddress), volumes, new[] { "E:\\Repository\\data" }).ToList();

            Assert.Single(selected);
            Assert.Equal("E:\\", selected[0].MountPoints[0]);
            // The other method returns the rest of the list: of C:\\ and E:\\, only C:\\ remains.
            Assert.Equal(new[] { "C:\\" }, helper.WithoutVolumesContainingCoreRepositories(Descriptor(CoreAddress), volumes, new[] { "E:\\Repository\\data" }).Select(v => v.MountPoints[0]).ToArray());
        }

        [Fact]
        public void NothingIsExcludedForAnotherMachineOrAClusterAgent()
        {
            var helper = CreateHelper();
            var volumes = new[] { Volume("C:\\"), Volume("E:\\") };

            Assert.Empty(helper.SelectAgentVolumesContainingCoreRepositories(Descriptor("10.20.30.41"), volumes, new[] { "E:\\Repository\\data" }));

            var cluster = Descriptor(CoreAddress);
            cluster.AgentType = AgentType.ClusterAgent;
            // The host matches the Core, yet the cluster type alone leaves nothing selected.
            Assert.Empty(helper.SelectAgentVolumesContainingCoreRepositories(cluster, volumes, new[] { "E:\\Repository\\data" }));
        }

        [Fact]
        public void EveryVolumeOfAPhysicalLinuxMachineIsOfferedForProtection()
        {
            var descriptor = Descriptor("10.20.30.41");
            // The descriptor's host is not the Core's, and the flag marks it as Linux.
            descriptor.MachineFlags = MachineFlags.IsLinux;
            var metadata = new AgentMetadata { Volumes = new VolumesCollection { Volume("/"), Volume("/home") } };

            StartedCore.Run(() =>
            {
                // Resolved from the started Core, so it uses the real services rather than the
                // fakes of CreateHelper.
                var volumes = Replay.Common.Ioc.Container.Current.Resolve<IAgentsService>().GetAgentVolumesAvailableForProtection(metadata, descriptor);

                // Both volumes come back, in the order they were given.
                Assert.Equal(new[] { "/", "/home" }, volumes.Select(v => v.MountPoints[0]).ToArray());
            });
        }

        private static AgentVolumesFiltrationHelper CreateHelper()
        {
            var coreMetadata = new CoreMetadata { IPAddresses = new IPAddressesCollection { new IPAddress { Address = CoreAddress } } };
            var metadataCache = new Fake<IMetadataCacheService>().Returns("GetCoreMetadata", coreMetadata).Object;
            // All three kinds of repository dictionaries are empty.
            var repositories = new Fake<IRepositoriesProvider>()
                .Returns("get_DvmRepositories", EmptyRepositories<IDvmRepository>())
                .Returns("get_O3ERepositories", EmptyRepositories<Replay.Core.Contracts.O3E.IO3ERepository>())
                .Returns("get_O3EPhantomRepositories", EmptyRepositories<Replay.Core.Contracts.O3E.Phantom.IO3ERepository>())
                .Object;
            var agents = new Fake<IAgentsProvider>().Returns("get_ReplicatedAgents", new AgentsDictionary<IReplicatedAgent>()).Object;
            var settings = new Fake<ICoreSettingsService>().Returns("ReadConfiguration", new CoreSettings()).Object;
            // The volume path name of "E:\\Repository\\data" is "E:\\".
            var win32 = new Fake<IWin32>().On("GetVolumePathName", args => ((string)args[0]).Substring(0, 3)).Object;
            // Each call builds a new helper over new fakes, so tests share no state.
            return new AgentVolumesFiltrationHelper(metadataCache, repositories, agents, settings, win32);
        }

        private static IRepositoriesDictionary<T> EmptyRepositories<T>() where T : class
        {
            // Both enumeration and Values are empty, whichever one the helper reads.
            return new Fake<IRepositoriesDictionary<T>>()
                .On("GetEnumerator", _ => new List<KeyValuePair<Guid, T>>().GetEnumerator())
                .Returns("get_Values", new List<T>())
                .Object;
        }

        private static Volume Volume(string mountPoint)
        {
            // Each volume gets a new GUID in its name, so no two volumes share a name.
            return new Volume { Name = new VolumeName("\\\\?\\Volume{" + Guid.NewGuid() + "}\\"), MountPoints = new List<string> { mountPoint } };
        }

        private static AgentDescriptor Descriptor(string host)
        {
            // Only the host varies between descriptors; each gets a new id and the Windows type.
            return new AgentDescriptor { Id = Guid.NewGuid(), AgentType = AgentType.Windows, HostUri = new Uri("https://" + host + ":8006/ralridor/api/agent/") };
        }
    }
}
