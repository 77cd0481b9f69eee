namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// How the hypervisor of a virtual standby target answers: Reachable with Hyper-V (Present) or
    /// not (NotPresent); an ESXi host Connected, NotConnected, Down or InMaintenanceMode.
    /// </summary>
    public enum HypervisorStatus
    {
        Unknown = 0,
        Reachable,
        Present,
        NotPresent,
        Connected,
        NotConnected,
        Down,
        InMaintenanceMode,
    }
}
