/*
 * A collection of SQL instance credentials that serializes as instancesCredentials, with each item
 * named instanceCredentials.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [CollectionDataContract(Name = "instancesCredentials", ItemName = "instanceCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstancesCredentialsCollection : Collection<InstanceCredentials>
    {
    }
}
