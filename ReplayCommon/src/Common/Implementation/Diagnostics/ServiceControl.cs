using System;
using System.Diagnostics;
using System.Management;

namespace Replay.Common.Implementation.Diagnostics
{
    /// <summary>
    /// Finds the service this process runs as by its process id (Windows service manager).
    /// </summary>
    public class ServiceControl : IServiceControl
    {
        private readonly Lazy<string> _serviceName = new Lazy<string>(FindServiceName);

        public string CurrentProcessServiceName
        {
            get { return _serviceName.Value; }
        }

        private static string FindServiceName()
        {
            try
            {
                var processId = Process.GetCurrentProcess().Id;
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE ProcessId = " + processId))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        return service["Name"] as string;
                    }
                }
            }
            catch (Exception)
            {
                // No service manager to ask (not Windows, or no rights): the process is no service.
            }
            return null;
        }
    }
}
