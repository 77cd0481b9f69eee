/*
 * Opens a WMI scope on a Hyper-V host and wraps it, with the host and version, in a
 * HyperVWmiConnection. A known version connects straight to its namespace and throws WmiException
 * if that fails. Otherwise TryConnect probes the namespaces in turn, and a v2 hit asks
 * Win32_OperatingSystem for the OS version to tell Version2 from Version3. Every path goes through
 * Connect, GetPath and CreateOptions, so a local host always gets the '.' path and no credentials.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Connects to the Hyper-V WMI namespace of a host: root\virtualization\v2 for Version2 (Windows
    /// Server 2012) and Version3 (2012 R2 and later), root\virtualization for Version1. For Unknown
    /// the v2 namespace is tried first; a host with neither gives a connection of version Unavailable.
    /// </summary>
    public class HyperVWmiConnectionFactory : IHyperVWmiConnectionFactory
    {
        private const string NamespaceV2 = @"root\virtualization\v2";
        private const string NamespaceV1 = @"root\virtualization";

        public IHyperVWmiConnection Create(string hostName, string userName, string password, HyperVVersion version)
        {
            // An explicit version is used as given. Nothing is probed, and a connection failure
            // reaches the caller instead of falling back.
            switch (version)
            {
                case HyperVVersion.Version1:
                    return new HyperVWmiConnection(hostName, version, new HyperVWmiScope(Connect(hostName, userName, password, NamespaceV1)));
                case HyperVVersion.Version2:
                case HyperVVersion.Version3:
                    return new HyperVWmiConnection(hostName, version, new HyperVWmiScope(Connect(hostName, userName, password, NamespaceV2)));
            }

            // Probing order matters: v2 is tried first, and v1 only when v2 can't be connected.
            ManagementScope scope;
            if (TryConnect(hostName, userName, password, NamespaceV2, out scope))
            {
                return new HyperVWmiConnection(hostName, GetV2Version(hostName, userName, password), new HyperVWmiScope(scope));
            }

            if (TryConnect(hostName, userName, password, NamespaceV1, out scope))
            {
                return new HyperVWmiConnection(hostName, HyperVVersion.Version1, new HyperVWmiScope(scope));
            }

            // Nothing to query: every query of this connection fails (or gives nothing).
            return new HyperVWmiConnection(hostName, HyperVVersion.Unavailable,
                new HyperVWmiScope(new ManagementScope(GetPath(hostName, NamespaceV2), CreateOptions(hostName, userName, password))));
        }

        /// <summary>
        /// Reads the OS version through root\cimv2: below 6.3 gives Version2, otherwise Version3.
        /// Example: "6.3.9600" parses to 6.3.9600, which is not below 6.3, so the result is
        /// Version3. A failed connection, a missing row or an unparsable value falls back to
        /// Version2.
        /// </summary>
        private static HyperVVersion GetV2Version(string hostName, string userName, string password)
        {
            try
            {
                var scope = Connect(hostName, userName, password, @"root\cimv2");
                var os = new HyperVWmiScope(scope).ExecuteQuery("SELECT Version FROM Win32_OperatingSystem", false).FirstOrDefault();
                Version osVersion;
                if (os != null && Version.TryParse(Convert.ToString(os["Version"], CultureInfo.InvariantCulture), out osVersion))
                {
                    // 6.2 is Windows Server 2012; later ones read VHDX and run generation 2 machines.
                    return osVersion < new Version(6, 3) ? HyperVVersion.Version2 : HyperVVersion.Version3;
                }
            }
            catch (WmiException)
            {
            }

            return HyperVVersion.Version2;
        }

        /// <summary>
        /// Turns a WmiException from Connect into false so probing can move on. Exceptions of other
        /// types still propagate.
        /// </summary>
        private static bool TryConnect(string hostName, string userName, string password, string wmiNamespace, out ManagementScope scope)
        {
            try
            {
                scope = Connect(hostName, userName, password, wmiNamespace);
                return true;
            }
            catch (WmiException)
            {
                scope = null;
                return false;
            }
        }

        /// <summary>
        /// The scope is connected here, not lazily on the first query, so an unreachable namespace
        /// is reported at once. Only the four listed exception types become WmiException.
        /// </summary>
        private static ManagementScope Connect(string hostName, string userName, string password, string wmiNamespace)
        {
            var scope = new ManagementScope(GetPath(hostName, wmiNamespace), CreateOptions(hostName, userName, password));
            try
            {
                scope.Connect();
                return scope;
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException || ex is PlatformNotSupportedException)
            {
                throw new WmiException(string.Format(CultureInfo.InvariantCulture, "Cannot connect to WMI namespace '{0}' on '{1}': {2}", wmiNamespace, hostName, ex.Message), ex);
            }
        }

        private static string GetPath(string hostName, string wmiNamespace)
        {
            // An empty name, a loopback address or this machine's own name maps to '.', for
            // example \\.\root\virtualization\v2.
            var host = string.IsNullOrEmpty(hostName) || NetworkHelper.IsLoopbackOrMachineName(hostName) ? "." : hostName;
            return string.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", host, wmiNamespace);
        }

        private static ConnectionOptions CreateOptions(string hostName, string userName, string password)
        {
            // PacketPrivacy authentication encrypts the traffic, Impersonate lets the host act as
            // the caller, and EnablePrivileges enables the caller's privileges for the calls.
            try
            {
                var options = new ConnectionOptions
                {
                    Impersonation = ImpersonationLevel.Impersonate,
                    Authentication = AuthenticationLevel.PacketPrivacy,
                    EnablePrivileges = true
                };

                // WMI refuses credentials for a local connection.
                if (!string.IsNullOrEmpty(userName) && !(string.IsNullOrEmpty(hostName) || NetworkHelper.IsLoopbackOrMachineName(hostName)))
                {
                    options.Username = userName;
                    options.Password = password;
                }

                return options;
            }
            catch (NotImplementedException ex)
            {
                // Rewrapped as WmiException so that TryConnect treats a platform without these
                // options as a failed connection.
                throw new WmiException(string.Format(CultureInfo.InvariantCulture, "Cannot set the WMI connection options for '{0}': {1}", hostName, ex.Message), ex);
            }
        }
    }
}
