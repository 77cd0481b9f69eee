using System.Runtime.Serialization;
using Replay.Reporting.Contracts;

namespace Replay.Core.Contracts.Appliance.Ftbu
{
    /// <summary>
    /// The stored state of the appliance's first-time setup (FTBU): the page it starts from, the EULA, whether it is done,
    /// the setup job's status, the mode chosen, and the request still to run after a reboot.
    /// </summary>
    [DataContract(Name = "ftbuConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FtbuConfiguration
    {
        [DataMember(Name = "startUrl")]
        public string StartUrl { get; set; }

        [DataMember(Name = "eulaAccepted")]
        public bool EulaAccepted { get; set; }

        [DataMember(Name = "ftbuConfigured")]
        public bool FtbuConfigured { get; set; }

        [DataMember(Name = "setupJobStatus")]
        public JobStatus SetupJobStatus { get; set; }

        [DataMember(Name = "ftbuMode")]
        public FtbuMode FtbuMode { get; set; }

        [DataMember(Name = "basicFtbuSetupRequest")]
        public BasicFtbuSetupRequest BasicFtbuSetupRequest { get; set; }
    }
}
