namespace Replay.Core.Contracts.Events.EventDefinitions.HyperV
{
    /// <summary>
    /// A volume of a Hyper-V machine on a remote server was not protected.
    /// </summary>
    [Event(EventLevel.Warning)]
    public class HyperVSkipRemoteVolumeProtectionEvent : EventBase<HyperVEventDetailsInfo>
    {
    }
}
