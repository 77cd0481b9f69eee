/*
 * Wraps the credentials of a machine's SQL instances in one contract; the constructor gives new
 * objects an empty collection.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [DataContract(Name = "sqlCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlCredentials
    {
        public SqlCredentials()
        {
            InstancesCredentials = new InstancesCredentialsCollection();
        }

        [DataMember(Name = "instancesCredentials")]
        public InstancesCredentialsCollection InstancesCredentials { get; set; }
    }
}
