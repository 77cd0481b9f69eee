/*
 * Reports the SQL Server instance names found on the Core's machine as a serializable data
 * contract. It holds one list of names for each major version from 2005 through 2017, seven lists
 * in all. Each list serializes under its own member name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The names of the SQL Server instances of the Core's machine, by version.
    /// </summary>
    [DataContract(Name = "coreSqlInstances", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreSqlInstances
    {
        /// <summary>
        /// Creating every list here lets code add names without null checks. A
        /// DataContractSerializer does not run constructors, so a list absent from a received
        /// message stays null.
        /// </summary>
        public CoreSqlInstances()
        {
            MSSql2005Instances = new List<string>();
            MSSql2008Instances = new List<string>();
            MSSql2008R2Instances = new List<string>();
            MSSql2012Instances = new List<string>();
            MSSql2014Instances = new List<string>();
            MSSql2016Instances = new List<string>();
            MSSql2017Instances = new List<string>();
        }

        [DataMember(Name = "msSql2005Instances")]
        public List<string> MSSql2005Instances { get; set; }

        [DataMember(Name = "msSql2008Instances")]
        public List<string> MSSql2008Instances { get; set; }

        [DataMember(Name = "msSql2008R2Instances")]
        public List<string> MSSql2008R2Instances { get; set; }

        [DataMember(Name = "msSql2012Instances")]
        public List<string> MSSql2012Instances { get; set; }

        [DataMember(Name = "msSql2014Instances")]
        public List<string> MSSql2014Instances { get; set; }

        [DataMember(Name = "msSql2016Instances")]
        public List<string> MSSql2016Instances { get; set; }

        [DataMember(Name = "msSql2017Instances")]
        public List<string> MSSql2017Instances { get; set; }
    }
}
