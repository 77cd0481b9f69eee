using System;

namespace Replay.Common.Contracts.OperatingSystem
{
    /// <summary>
    /// The settings of the machine's operating system that the appliance's first-time setup changes.
    /// </summary>
    public interface IOperatingSystemService
    {
        /// <summary>
        /// The firewall state the setup leaves the machine in (kept when the firewall is changed later).
        /// </summary>
        bool FinalWindowsFirewallState { get; set; }

        string GetHostName();

        /// <summary>
        /// Renames the machine; the new name takes effect after a reboot.
        /// </summary>
        void SetHostName(string hostName, bool rebootLater);

        void JoinDomain(string domainName, string userName, string password);

        void ConfigureSystemSnmp(SystemSnmpAgentConfiguration configuration);

        void SetRemoteAccessState(bool enabled);

        /// <summary>
        /// Holds off other firewall changes until the returned object is disposed.
        /// </summary>
        IDisposable LockForChangingFirewallSettings();

        void SetWindowsFirewallState(bool enabled);

        void SetInternetExplorerEnhancementState(bool enabled);

        void SetProxyServer(ProxyServerSettings settings);

        void Reboot();
    }
}
