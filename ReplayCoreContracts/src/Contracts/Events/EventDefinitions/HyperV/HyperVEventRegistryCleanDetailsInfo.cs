/*
 * Details for a skipped Hyper-V registry clean: the display name goes to the base constructor, and
 * Reason stays null in both constructors, so it must be set through its property.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class HyperVEventRegistryCleanDetailsInfo : HyperVEventDetailsInfo
    {
        public HyperVEventRegistryCleanDetailsInfo()
        {
        }

        public HyperVEventRegistryCleanDetailsInfo(string displayName)
            : base(displayName)
        {
        }

        /// <summary>Why it happened, for a person.</summary>
        [DataMember]
        public string Reason { get; set; }
    }
}
