using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// How to log on to one SQL Server instance.
    /// </summary>
    [DataContract(Name = "instanceCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceCredentials : BaseCredentials
    {
        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "useWindowsAuthentication")]
        public bool UseWindowsAuthentication { get; set; }
    }
}
