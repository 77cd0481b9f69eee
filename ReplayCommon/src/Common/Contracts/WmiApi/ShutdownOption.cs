/*
 * Values are Win32Shutdown flags.
 */
namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// The flags of Win32_OperatingSystem.Win32Shutdown.
    /// </summary>
    public enum ShutdownOption
    {
        LogOff = 0,
        Shutdown = 1,
        Reboot = 2,
        ForcedLogOff = 4,
        ForcedShutdown = 5,
        /// <summary>
        /// 6 is Reboot (2) with the force bit (4).
        /// </summary>
        ForcedReboot = 6,
        PowerOff = 8,
        ForcedPowerOff = 12,
    }
}
