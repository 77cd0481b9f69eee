/*
 * Checks the local service list for the failover cluster service by name, compared without case.
 * Both public methods share FindClusterService and differ only in the extra condition they pass:
 * any state for installed, Running for running.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    /// <summary>
    /// Whether this machine has the failover cluster service (ClusSvc) and whether it runs.
    /// </summary>
    public static class WmiWindowsFailoverClusterHelper
    {
        private const string ClusterServiceName = "ClusSvc";

        public static bool IsClusterServiceInstalled()
        {
            return FindClusterService(controller => true);
        }

        public static bool IsClusterServiceRunning()
        {
            return FindClusterService(controller => controller.Status == ServiceControllerStatus.Running);
        }

        private static bool FindClusterService(Func<ServiceController, bool> condition)
        {
            ServiceController[] services;
            try
            {
                services = ServiceController.GetServices();
            }
            catch (InvalidOperationException)
            {
                // A service list that can't be read, or a platform without Windows services,
                // answers false instead of throwing.
                return false;
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }

            try
            {
                return services.Any(controller => string.Equals(controller.ServiceName, ClusterServiceName, StringComparison.OrdinalIgnoreCase) && condition(controller));
            }
            finally
            {
                // Every controller returned by GetServices is disposed, matched or not, even when
                // the check throws.
                foreach (var service in services)
                {
                    service.Dispose();
                }
            }
        }
    }
}
