using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters
{
    /// <summary>
    /// What goes onto a new appliance volume; each kind of content says which kind of volume it makes.
    /// </summary>
    [DataContract(Name = "virtualDiskContentParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(RepositoryContentParameters))]
    [KnownType(typeof(RasrContentParameters))]
    [KnownType(typeof(BackupContentParameters))]
    [KnownType(typeof(VirtualStandbyContentParameters))]
    public abstract class VirtualDiskContentParameters
    {
        public abstract ApplianceVolumeTypes ApplianceVolumeType { get; }
    }
}
