/*
 * Holds the nightly settings for checking that SQL Server databases attach: whether the check runs
 * on the protected machine, how to sign in, timeouts and retry counts, and a named instance for
 * each SQL Server version. IsConfigured looks only at those instance names.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// How the Core checks that SQL Server databases of recovery points attach: on the protected
    /// machine, or through a SQL Server instance of the Core for each version.
    /// </summary>
    [DataContract(Name = "attachabilitySettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AttachabilitySettings : NightlySettings
    {
        /// <summary>
        /// Gives a new object a 30 s connection timeout, a 10 min execution timeout, a 1 min lock
        /// timeout, and 3 tries for both retries and detach retries. DataContractSerializer does
        /// not run constructors, so these defaults hold only for objects made in code. Data that
        /// lacks a member leaves it zero.
        /// </summary>
        public AttachabilitySettings()
        {
            ConnectionTimeout = TimeSpan.FromSeconds(30);
            ExecutionTimeout = TimeSpan.FromMinutes(10);
            SqlDatabaseLockTimeout = TimeSpan.FromMinutes(1);
            MaxRetries = 3;
            MaxDetachRetries = 3;
        }

        /// <summary>
        /// IsConfigured does not read this flag, so enabling it has no effect on that check.
        /// </summary>
        [DataMember(Name = "isAgentSideAttachabilityEnabled")]
        public bool IsAgentSideAttachabilityEnabled { get; set; }

        [DataMember(Name = "useWindowsAuthentication")]
        public bool UseWindowsAuthentication { get; set; }

        [DataMember(Name = "useCurrentIdentityForWindowsAuthentication")]
        public bool UseCurrentIdentityForWindowsAuthentication { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "connectionTimeout")]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember(Name = "executionTimeout")]
        public TimeSpan ExecutionTimeout { get; set; }

        [DataMember(Name = "sqlDatabaseLockTimeout")]
        public TimeSpan SqlDatabaseLockTimeout { get; set; }

        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }

        [DataMember(Name = "maxDetachRetries")]
        public int MaxDetachRetries { get; set; }

        [DataMember(Name = "nonPooledConnection")]
        public bool NonPooledConnection { get; set; }

        [DataMember(Name = "skipCheckWhenFileStreamPathTooLong")]
        public bool SkipCheckWhenFileStreamPathTooLong { get; set; }

        [DataMember(Name = "sql2005InstanceName")]
        public string Sql2005InstanceName { get; set; }

        [DataMember(Name = "sql2008InstanceName")]
        public string Sql2008InstanceName { get; set; }

        [DataMember(Name = "sql2008R2InstanceName")]
        public string Sql2008R2InstanceName { get; set; }

        [DataMember(Name = "sql2012InstanceName")]
        public string Sql2012InstanceName { get; set; }

        [DataMember(Name = "sql2014InstanceName")]
        public string Sql2014InstanceName { get; set; }

        [DataMember(Name = "sql2016InstanceName")]
        public string Sql2016InstanceName { get; set; }

        [DataMember(Name = "sql2017InstanceName")]
        public string Sql2017InstanceName { get; set; }

        /// <summary>
        /// Whether an instance of the Core is named for at least one SQL Server version.
        /// </summary>
        public bool IsConfigured()
        {
            // Lists the seven instance names and passes if any one has visible text. Null, empty
            // and whitespace names all count as unset. For example, all names null except
            // Sql2014InstanceName = "  " gives false, while setting it to "X" gives true. A new
            // version property must be added to this array, or it will not count.
            return new[] { Sql2005InstanceName, Sql2008InstanceName, Sql2008R2InstanceName, Sql2012InstanceName, Sql2014InstanceName, Sql2016InstanceName, Sql2017InstanceName }
                .Any(name => !string.IsNullOrWhiteSpace(name));
        }
    }
}
