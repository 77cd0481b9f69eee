namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The maintenance mode of a datastore.
    /// </summary>
    public enum MaintenanceMode
    {
        Normal = 0,

        EnteringMaintenance = 1,

        InMaintenance = 2
    }
}
