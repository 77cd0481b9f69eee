/*
 * Child job request for the boot CD step that adds UltraVNC: the port choice, password and port,
 * command and ini file paths, and a summary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "addUltraVncJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddUltraVncJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "autoSelectPort")]
        public bool AutoSelectPort { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Port is an int with no range check here, and setting AutoSelectPort does not clear it.
        /// </summary>
        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "cmdFile")]
        public string CmdFile { get; set; }

        [DataMember(Name = "iniFile")]
        public string IniFile { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
