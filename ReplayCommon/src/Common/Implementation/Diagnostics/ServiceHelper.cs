/*
 * Stops or restarts a Windows service by name through ServiceController, waiting up to ten minutes
 * for each state change; WaitForStatus throws a timeout exception when the state isn't reached in
 * time.
 */
using System;
using System.ServiceProcess;

namespace Replay.Common.Implementation.Diagnostics
{
    /// <summary>
    /// Stops or restarts a service by name, waiting for each state change.
    /// </summary>
    public static class ServiceHelper
    {
        private static readonly TimeSpan StateChangeTimeout = TimeSpan.FromMinutes(10);

        public static void StaticStopService(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                // A service that is already stopped or stopping gets no second Stop call, which
                // would throw; the wait still runs.
                if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
                {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped, StateChangeTimeout);
            }
        }

        public static void StaticRestartService(string serviceName)
        {
            StaticStopService(serviceName);
            // A fresh controller is opened after the stop; the service is then started and awaited
            // until it runs.
            using (var controller = new ServiceController(serviceName))
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, StateChangeTimeout);
            }
        }
    }
}
