using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    /// <summary>
    /// A warning about a Exchange database that could not be dismounted or mounted again around a restore.
    /// </summary>
    [DataContract(Name = "remountExchangeDatabaseWarning", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemountExchangeDatabaseWarning : RemountDatabaseWarning
    {
        [DataMember(Name = "mailStoreName")]
        public string MailStoreName { get; set; }

        [DataMember(Name = "storageGroupName")]
        public string StorageGroupName { get; set; }
    }
}
