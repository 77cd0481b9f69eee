/*
 * Each member pairs an msiexec exit code with the message in its Description attribute, so a
 * result can be reported as readable text. The values are set explicitly, so the order of the
 * members does not matter.
 */
using System.ComponentModel;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Exit codes of the Windows Installer (msiexec) that a remote installation started through WMI can end with.
    /// A code without a member here is reported by its number.
    /// </summary>
    public enum InstallationExitCode
    {
        /// <summary>
        /// Zero is the default of any enum, so an unset code reads as Success.
        /// </summary>
        [Description("The installation completed successfully.")]
        Success = 0,

        [Description("The installation was cancelled by the user.")]
        UserExit = 1602,

        [Description("A fatal error occurred during the installation.")]
        InstallFailure = 1603,

        [Description("The installation was suspended, incomplete.")]
        InstallSuspend = 1604,

        [Description("This action is only valid for products that are currently installed.")]
        UnknownProduct = 1605,

        /// <summary>
        /// Another msiexec holds the installer's lock; the same package can be run again once that
        /// one ends.
        /// </summary>
        [Description("Another installation is already in progress. Complete that installation before proceeding with this install.")]
        InstallAlreadyRunning = 1618,

        [Description("The installation package could not be opened. Verify that the package exists and is accessible.")]
        InstallPackageOpenFailed = 1619,

        [Description("The installation package is not a valid Windows Installer package.")]
        InstallPackageInvalid = 1620,

        /// <summary>
        /// Listed after larger codes; only its explicit value, 1601, fixes its meaning.
        /// </summary>
        [Description("The Windows Installer service could not be accessed.")]
        InstallServiceFailure = 1601,

        [Description("The installation package is not supported by this processor type.")]
        InstallPlatformUnsupported = 1633,

        [Description("Another version of this product is already installed.")]
        ProductVersion = 1638,

        [Description("Invalid command line argument for the Windows Installer.")]
        InvalidCommandLine = 1639,

        [Description("The installation is forbidden by the system policy.")]
        InstallPackageRejected = 1625,

        /// <summary>
        /// Like Success, 3010 means the installation finished and only a restart is left, so a
        /// check for completion has to accept both codes.
        /// </summary>
        [Description("A restart is required to complete the installation.")]
        SuccessRebootRequired = 3010,
    }
}
