/*
 * Holds whether SQL Server is installed and the machine's instances, and derives from them, lazily
 * as the result is enumerated, the instances holding offline or inaccessible user databases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The SQL Server instances of a machine.
    /// </summary>
    [DataContract(Name = "sqlMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlMetadata
    {
        public SqlMetadata()
        {
            Instances = new List<Instance>();
        }

        [DataMember(Name = "isSqlServerInstalled", Order = 1)]
        public bool IsSqlServerInstalled { get; set; }

        [DataMember(Name = "instances", Order = 2)]
        public List<Instance> Instances { get; set; }

        /// <summary>
        /// The instances that hold databases which are offline, or online but not accessible, each
        /// with those databases only.
        /// </summary>
        public IEnumerable<Instance> GetOnlineCorruptedSqlDatabases()
        {
            // Instances whose metadata could not be read are left out.
            foreach (var instance in Instances.Where(x => x.MetadataError == null))
            {
                // System databases never count; for example, A online and accessible, B offline
                // and C online but inaccessible yields B and C.
                var invalidDatabases = instance.Databases.Where(x => !x.IsSystemDatabase && (!x.IsOnline || !x.IsAccessible)).ToList();
                if (invalidDatabases.Count > 0)
                {
                    // The copy keeps the name, the versions and the bad databases only; IsRunning,
                    // the install paths and the cluster flag stay at their defaults.
                    yield return new Instance
                    {
                        Name = instance.Name,
                        Version = instance.Version,
                        VersionNumber = instance.VersionNumber,
                        Databases = invalidDatabases
                    };
                }
            }
        }
    }
}
