/*
 * Lists the SQL Server instances installed on this machine whose version maps to one of a fixed
 * set. Each value under the Instance Names\SQL key pairs an instance name with an id. ReadVersion
 * uses that id to open the instance's Setup key and parse its Version text. ToSqlServerVersion
 * then turns major and minor numbers into an enum code. Instances whose id, key or version text is
 * missing, or whose code is not in the set, are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// Reads the SQL Server instances of this machine from the registry, where SQL Server setup
    /// lists them; a machine without the registry keys has none.
    /// </summary>
    public class SqlInstancesInteractor : ISqlInstancesInteractor
    {
        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        private const string SetupKeyFormat = @"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\Setup";
        private const string DefaultInstanceName = "MSSQLSERVER";

        public IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo()
        {
            var result = new List<InstanceSummary>();
            using (var names = Registry.LocalMachine.OpenSubKey(InstanceNamesKey))
            {
                // Without the instance names key the machine is treated as having no instances,
                // and an empty list is returned.
                if (names == null)
                {
                    return result;
                }

                foreach (var instanceName in names.GetValueNames())
                {
                    // The value's data is the id naming the instance's own key under Microsoft SQL
                    // Server; non-string data becomes null and the instance is then skipped.
                    var instanceId = names.GetValue(instanceName) as string;
                    var version = ReadVersion(instanceId);
                    if (version != SqlServerVersion.Unknown)
                    {
                        // The default instance is named by the machine name alone; any other
                        // instance becomes MACHINE\instance.
                        result.Add(new InstanceSummary
                        {
                            Name = instanceName == DefaultInstanceName ? Environment.MachineName : Environment.MachineName + @"\" + instanceName,
                            Version = version
                        });
                    }
                }
            }

            return result;
        }

        private static SqlServerVersion ReadVersion(string instanceId)
        {
            // A null or empty id yields Unknown, which drops the instance from the list.
            if (string.IsNullOrEmpty(instanceId))
            {
                return SqlServerVersion.Unknown;
            }

            using (var setup = Registry.LocalMachine.OpenSubKey(string.Format(System.Globalization.CultureInfo.InvariantCulture, SetupKeyFormat, instanceId)))
            {
                var text = setup == null ? null : setup.GetValue("Version") as string;
                Version version;
                // A missing Setup key, a missing or non-string Version value and unparsable text
                // all yield Unknown.
                return text != null && Version.TryParse(text, out version) ? ToSqlServerVersion(version) : SqlServerVersion.Unknown;
            }
        }

        /// <summary>
        /// The version of SQL Server that a product version number names (9 is 2005, 10.50 is 2008 R2, 14 is 2017).
        /// </summary>
        public static SqlServerVersion ToSqlServerVersion(Version version)
        {
            // Major times ten, plus five only for 10.50 and later: 10.0 gives 100, 10.50 gives
            // 105, 11.0 gives 110, 14.0 gives 140.
            var code = version.Major * 10 + (version.Major == 10 && version.Minor >= 50 ? 5 : 0);
            var known = new[]
            {
                SqlServerVersion.Sql2005, SqlServerVersion.Sql2008, SqlServerVersion.Sql2008R2, SqlServerVersion.Sql2012,
                SqlServerVersion.Sql2014, SqlServerVersion.Sql2016, SqlServerVersion.Sql2017
            };
            // A code equal to none of the seven listed members' values gives Unknown, even if the
            // enum defines it.
            return known.Contains((SqlServerVersion)code) ? (SqlServerVersion)code : SqlServerVersion.Unknown;
        }
    }
}
