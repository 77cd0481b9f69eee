/*
 * Serializable holder of the Core's SQL attachability settings; the constructor creates a default
 * AttachabilitySettings, so objects built in code start with it set.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Sql
{
    [DataContract(Name = "coreSqlSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreSqlSettings
    {
        public CoreSqlSettings()
        {
            AttachabilitySettings = new AttachabilitySettings();
        }

        [DataMember(Name = "attachabilitySettings")]
        public AttachabilitySettings AttachabilitySettings { get; set; }
    }
}
