namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// The standby machine on its hypervisor: whether it exists (Found, NotFound, NotExists) and its power state.
    /// </summary>
    public enum VirtualMachineStatus
    {
        None = 0,
        Unknown,
        Found,
        NotFound,
        NotExists,
        Running,
        Stopped,
        Paused,
        Suspended,
    }
}
