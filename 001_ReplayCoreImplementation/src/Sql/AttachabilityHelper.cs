/*
 * Works out what an SQL attachability check needs: which agent to talk to, the version it runs,
 * the credentials for an instance and the next SQL Server version. For a cluster agent,
 * GetAgentLastKnownVersion calls FindActiveClusterNode. That method asks each reachable node for
 * cluster metadata and picks the node whose host name matches the owner of the first SQL virtual
 * instance resource. Lookup failures are logged and the cluster agent itself is returned, so the
 * check can go on. GetInstanceCredentials tries per-instance SQL credentials first, then the
 * default metadata credentials, then the agent's protection credentials.
 */
namespace Replay.Core.Implementation.Sql {
    #region << Using >> ...

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.Sql.Base;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Implementation.Clusters;
    using Replay.Logging;

    #endregion

    public static class AttachabilityHelper {
        #region << Fields >> ...

        /// <summary>
        /// Shared by all the static methods; records owner-lookup warnings and failures.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion

        #region << Static entities >> ...

        /// <summary>
        /// For a cluster agent, the version comes from the node found by FindActiveClusterNode. If
        /// that result does not cast to IClusterNodeAgent, the version of the first reachable node
        /// is used instead.
        /// </summary>
        public static Version GetAgentLastKnownVersion(this IAgent agent) {
            var clusterAgent = agent as IClusterAgent;

            if (clusterAgent != null) {
                var activeClusterNode = FindActiveClusterNode(clusterAgent) as IClusterNodeAgent;
                return activeClusterNode == null ? clusterAgent.GetFirstReachableNode().LastKnownVersion : activeClusterNode.LastKnownVersion;
            }

            // A non-cluster agent reports its own last known version directly.
            return agent.LastKnownVersion;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Attachability check still may succeed")]
        public static IProtectedAgent FindActiveClusterNode(IClusterAgent clusterAgent) {
            try {
                // Only nodes whose IsReachable returns true are queried for metadata.
                foreach (var clusterNode in clusterAgent.ClusterNodeAgents.Where(x => x.IsReachable())) {
                    // CancellationToken.None means this metadata query cannot be cancelled from
                    // here.
                    var clusterMetadata = clusterNode.GetCluster(CancellationToken.None);
                    var clusterInfo = clusterMetadata.ClusterMetadata.ClusterInfo;
                    var sqlVirtualInstance = clusterInfo.Resources.OfType<SqlVirtualInstance>().FirstOrDefault();

                    // If there is no virtual instance or its owner name is empty, a warning is
                    // logged and the next node is tried instead of giving up.
                    if (sqlVirtualInstance == null || String.IsNullOrEmpty(sqlVirtualInstance.OwnerNodeName)) {
                        _logger.Warn("Failed to query SQL resource owner on node '{0}', SQL instance: {1}", clusterMetadata.HostName, sqlVirtualInstance != null ? sqlVirtualInstance.VirtualServerName : "null");
                        continue;
                    }

                    // Example: host name "NODE-B" and owner name "node-b" match, so that node is
                    // returned.
                    if (String.Equals(sqlVirtualInstance.OwnerNodeName, clusterMetadata.HostName, StringComparison.OrdinalIgnoreCase)) {
                        _logger.Info("Found active cluster node: {0}", sqlVirtualInstance.OwnerNodeName);
                        return clusterNode;
                    }
                }
            } catch (Exception ex) {
                // Logged and swallowed; the method then falls through to return the cluster agent.
                _logger.ErrorException(ex, "Failed to detect active cluster node, attachability check may fail");
            }

            return clusterAgent;
        }

        /// <summary>
        /// Example: for instance "SQL01", an entry named "sql01" in SqlCredentials is returned as
        /// that stored object itself rather than a new one. With no such entry, the default
        /// credentials are copied into a new object instead.
        /// </summary>
        public static InstanceCredentials GetInstanceCredentials(InstanceBase instance, AgentProtectionSettings protectionSettings) {
            var metadataCredentials = protectionSettings.MetadataCredentials;
            // Holds only the instance name at first. If metadata credentials exist but give
            // neither a matching entry nor defaults, it is returned with no user name or password.
            var instanceCredentials = new InstanceCredentials { InstanceName = instance.Name };

            if (metadataCredentials != null) {
                InstanceCredentials specificCredentials = null;

                // When SqlCredentials is null, only the default credentials are considered.
                if (metadataCredentials.SqlCredentials != null) {
                    specificCredentials = metadataCredentials.SqlCredentials.InstancesCredentials.FirstOrDefault(x => String.Equals(x.InstanceName, instance.Name, StringComparison.OrdinalIgnoreCase));
                }

                if (specificCredentials != null) {
                    instanceCredentials = specificCredentials;
                } else if (metadataCredentials.DefaultCredentials != null) {
                    instanceCredentials.UserName = metadataCredentials.DefaultCredentials.UserName;
                    instanceCredentials.PasswordEncrypted = metadataCredentials.DefaultCredentials.PasswordEncrypted;
                    // Credentials taken from defaults or from protection settings are always
                    // marked for Windows authentication; only a per-instance entry can carry
                    // another setting.
                    instanceCredentials.UseWindowsAuthentication = true;
                }
            } else {
                // Without metadata credentials, protectionSettings.Credentials must be non-null
                // here.
                instanceCredentials.UserName = protectionSettings.Credentials.UserName;
                instanceCredentials.PasswordEncrypted = protectionSettings.Credentials.PasswordEncrypted;
                instanceCredentials.UseWindowsAuthentication = true;
            }

            return instanceCredentials;
        }

        /// <summary>
        /// Steps one version forward in the order 2005, 2008, 2008 R2, 2012, 2014, 2016, 2017.
        /// SqlServer2017, Unknown and any other value map to Unknown, so repeated calls from any
        /// version end at Unknown.
        /// </summary>
        public static SqlServerVersion GetNextSqlVersion(SqlServerVersion version) {
            switch (version) {
                case SqlServerVersion.SqlServer2005:
                    return SqlServerVersion.SqlServer2008;

                case SqlServerVersion.SqlServer2008:
                    return SqlServerVersion.SqlServer2008R2;

                case SqlServerVersion.SqlServer2008R2:
                    return SqlServerVersion.SqlServer2012;

                case SqlServerVersion.SqlServer2012:
                    return SqlServerVersion.SqlServer2014;

                case SqlServerVersion.SqlServer2014:
                    return SqlServerVersion.SqlServer2016;

                case SqlServerVersion.SqlServer2016:
                    return SqlServerVersion.SqlServer2017;

                case SqlServerVersion.SqlServer2017:
                    return SqlServerVersion.Unknown;

                default:
                    return SqlServerVersion.Unknown;
            }
        }

        /// <summary>
        /// Joins the two parts with one backslash: "HOST\SQL01" and "Sales" give
        /// "HOST\SQL01\Sales". A null part concatenates as empty, so a null db gives "HOST\SQL01\".
        /// </summary>
        public static string GetFullDbName(string sqlInstance, string db) {
            var fullDbName = sqlInstance + @"\" + db;
            return fullDbName;
        }

        #endregion
    }
}
