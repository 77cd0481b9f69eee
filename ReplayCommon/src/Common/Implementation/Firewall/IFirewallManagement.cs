namespace Replay.Common.Implementation.Firewall
{
    /// <summary>
    /// The Windows firewall rules of this machine, as the direct O3E volume image sender needs them open for its
    /// proxy ports; its members come with that sender (VolumeImageSenderDirectO3E).
    /// </summary>
    public interface IFirewallManagement
    {
    }
}
