namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// Connection state of an ESXi host as vCenter reports it (HostSystemConnectionState).
    /// </summary>
    public enum EsxHostSystemConnectionState
    {
        Connected,

        NotResponding,

        Disconnected
    }
}
