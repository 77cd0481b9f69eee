using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    /// <summary>
    /// A storage controller as the server's hardware management software reports it: its own status and its tree's
    /// (the worst of it and what hangs below it).
    /// </summary>
    [DataContract(Name = "openManageStorageControllerDetails", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OpenManageStorageControllerDetails
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "objectStatus")]
        public OpenManageStatus ObjectStatus { get; set; }

        [DataMember(Name = "treeStatus")]
        public OpenManageStatus TreeStatus { get; set; }
    }
}
