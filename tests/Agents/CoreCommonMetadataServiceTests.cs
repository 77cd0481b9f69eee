/*
 * Checks how CoreCommonMetadataService splits a machine's volumes into per-volume components and
 * protection groups. Metadata builds three volumes, C, D and L, and each test adds an application
 * whose files sit on some of them. The tests then ask for the per-volume components. For SQL they
 * also feed those components back into GetVolumeGroupsFromVolumes, once with grouping on and once
 * with it off.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Implementation.Metadata;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Inspecting a machine before protecting it: the volume groups offered for protection (volumes with
    /// files of one database belong together) and the application components found on each volume.
    /// </summary>
    public class CoreCommonMetadataServiceTests
    {
        private readonly CoreCommonMetadataService _service = new CoreCommonMetadataService();

        [Fact]
        public void VolumesHoldingFilesOfOneSqlDatabaseFormOneGroup()
        {
            var metadata = Metadata();
            metadata.SqlMetadata = new SqlMetadata();
            var database = new Database { Name = "Sales" };
            // The data file on D and the log file on L tie D and L to the same database.
            database.FileGroups.Add(new FileGroup { DataFiles = new List<DataFile> { new DataFile { Path = "D:\\Sales.mdf", PathVolume = new VolumeName("D") } } });
            database.LogFiles.Add(new LogFile { Path = "L:\\Sales.ldf", PathVolume = new VolumeName("L") });
            metadata.SqlMetadata.Instances.Add(new Instance { Name = "MSSQLSERVER", Databases = new List<Database> { database } });

            var components = _service.GetVolumeComponentsFromAgentMetadata(metadata).ToList();
            // With grouping on, volumes that share a database merge: C stays alone and D with L
            // forms the second group, in that order. With grouping off, each of the three volumes
            // is its own group.
            var grouped = _service.GetVolumeGroupsFromVolumes(metadata, metadata.Volumes, components, true);
            var ungrouped = _service.GetVolumeGroupsFromVolumes(metadata, metadata.Volumes, components, false);

            Assert.Equal(new[] { "C", "D L" }, grouped.Select(g => string.Join(" ", g.Volumes.Select(v => v.Name.GuidName))).ToArray());
            Assert.Equal(3, ungrouped.Count);
            Assert.Equal("Sales", components.Single(c => c.VolumeName.GuidName == "L").SqlServerComponents.Instances.Single().Databases.Single().Name);
            // A volume with no database files still gets a SQL components object, holding an empty
            // instance list rather than null.
            Assert.Empty(components.Single(c => c.VolumeName.GuidName == "C").SqlServerComponents.Instances);
        }

        [Fact]
        public void ExchangeMailStoreIsOnlyOnTheVolumesOfItsDatabaseAndLogs()
        {
            var metadata = Metadata();
            // The database and the logs both sit on D, so only D's component should name the mail
            // store, and C and L get empty lists.
            metadata.ExchangeMetadata = new ExchangeMetadata
            {
                ExchangeServer = new ExchangeServer
                {
                    MailStores = new List<MailStore> { new MailStore { Name = "Mailbox Database", ExchangeDatabaseVolume = new VolumeName("D"), LogVolume = new VolumeName("D") } }
                }
            };

            var components = _service.GetVolumeComponentsFromAgentMetadata(metadata).ToDictionary(c => c.VolumeName.GuidName);

            Assert.Equal("Mailbox Database", components["D"].ExchangeComponents.MailStores.Single().Name);
            Assert.Empty(components["C"].ExchangeComponents.MailStores);
            Assert.Empty(components["L"].ExchangeComponents.MailStores);
        }

        private static AgentMetadata Metadata()
        {
            var metadata = new AgentMetadata();
            foreach (var letter in new[] { "C", "D", "L" })
            {
                // The first VolumeName argument is the GuidName the assertions match on; here it
                // is just the letter, and the mount point is the letter followed by a colon and a
                // backslash.
                metadata.Volumes.Add(new Volume { Name = new VolumeName(letter, letter + ":\\"), MountPoints = new List<string> { letter + ":\\" } });
            }

            return metadata;
        }
    }
}
