// Stand-in for the Windows settings the appliance's first-time setup changes (the computer name and domain, the SNMP agent,
// remote desktop, the firewall, the browser's enhanced security, the proxy, the reboot), which Windows changes through its
// setup tools, WMI and the registry. They can't be had here: the host name is read, every change is refused.
namespace Replay.Common.Implementation.OperatingSystem
{
    using System;
    using System.Threading;
    using Replay.Common.Contracts.OperatingSystem;

    public class OperatingSystemService : IOperatingSystemService
    {
        private const string NotSupportedMessage = "The Windows settings of the appliance can't be changed here: {0}";

        private readonly object _firewallLock = new object();

        public bool FinalWindowsFirewallState { get; set; }

        public string GetHostName()
        {
            return Environment.MachineName;
        }

        public void SetHostName(string hostName, bool rebootLater)
        {
            throw Refused("the computer name");
        }

        public void JoinDomain(string domainName, string userName, string password)
        {
            throw Refused("the domain");
        }

        public void ConfigureSystemSnmp(SystemSnmpAgentConfiguration configuration)
        {
            throw Refused("the SNMP agent");
        }

        public void SetRemoteAccessState(bool enabled)
        {
            throw Refused("remote desktop");
        }

        /// <summary>
        /// Holds off other firewall changes of this process until the returned object is disposed.
        /// </summary>
        public IDisposable LockForChangingFirewallSettings()
        {
            Monitor.Enter(_firewallLock);
            return new FirewallLock(_firewallLock);
        }

        public void SetWindowsFirewallState(bool enabled)
        {
            throw Refused("the firewall");
        }

        public void SetInternetExplorerEnhancementState(bool enabled)
        {
            throw Refused("the browser's enhanced security");
        }

        public void SetProxyServer(ProxyServerSettings settings)
        {
            throw Refused("the proxy server");
        }

        public void Reboot()
        {
            throw Refused("the reboot");
        }

        private static InvalidOperationException Refused(string setting)
        {
            return new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, NotSupportedMessage, setting));
        }

        private sealed class FirewallLock : IDisposable
        {
            private object _lock;

            public FirewallLock(object lockObject)
            {
                _lock = lockObject;
            }

            public void Dispose()
            {
                var lockObject = Interlocked.Exchange(ref _lock, null);
                if (lockObject != null)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
    }
}
