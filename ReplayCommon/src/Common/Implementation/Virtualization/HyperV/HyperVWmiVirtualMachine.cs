/*
 * Finds or creates a Hyper-V virtual machine by name and adds a network adapter to it through
 * Msvm_VirtualSystemManagementService. InitializeAndAttach must run first: it sets
 * _computerSystem, which AddNetworkAdapter requires and WaitForResult uses as the job's scope.
 * Each service call goes through GetMethodParameters, then InvokeObject, then WaitForResult.
 * WaitForResult polls the returned job every half second until it leaves the new, starting and
 * running states, honouring the cancellation token given at construction. Dispose releases only
 * the attached WMI object and leaves the machine on the host.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// A virtual machine on a Hyper-V host, created and changed through Msvm_VirtualSystemManagementService of the host's
    /// root\virtualization\v2 namespace. Methods that answer 4096 (job started) are waited for until their Msvm_ConcreteJob ends.
    /// </summary>
    public sealed class HyperVWmiVirtualMachine : IHyperVWmiVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// ReturnValue codes of the service methods and JobState values read by WaitForResult. Any
        /// job state outside the first three ends the wait, and every state other than Completed
        /// then throws.
        /// </summary>
        private const uint Completed = 0;
        private const uint JobStarted = 4096;
        private const ushort JobStateNew = 2;
        private const ushort JobStateStarting = 3;
        private const ushort JobStateRunning = 4;
        private const ushort JobStateCompleted = 7;

        private readonly IHyperVWmiConnection _connection;
        /// <summary>
        /// Checked at each poll of a running job; it also cuts the half-second wait short.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Null until InitializeAndAttach succeeds and again after Dispose. The guard in
        /// AddNetworkAdapter relies on this.
        /// </summary>
        private ManagementObject _computerSystem;

        public HyperVWmiVirtualMachine(IHyperVWmiConnection connection, CancellationToken cancellationToken)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            _connection = connection;
            _cancellationToken = cancellationToken;
        }

        public void InitializeAndAttach(string name, string description, string virtualDisksLocation)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A virtual machine needs a name", "name");
            }

            // An existing machine with the same name is reused as it is, and the description and
            // folder are not applied to it. If several machines share the name, the first one
            // returned is taken.
            _computerSystem = FindComputerSystem(name);
            if (_computerSystem != null)
            {
                _logger.Debug("Attached to the existing virtual machine '{0}' on '{1}'", name, _connection.HostName);
                return;
            }

            // A blank Msvm_VirtualSystemSettingData instance is filled in and sent as WmiDtd20
            // embedded-object text, the form DefineSystem takes for SystemSettings.
            ManagementObject service = _connection.Wmi.FindManagementObject("Msvm_VirtualSystemManagementService");
            using (ManagementClass settingsClass = new ManagementClass(service.Scope, new ManagementPath("Msvm_VirtualSystemSettingData"), null))
            using (ManagementObject settings = settingsClass.CreateInstance())
            {
                settings["ElementName"] = name;
                settings["Notes"] = new[] { description ?? string.Empty };
                // Without a location, both the configuration and snapshot folders keep the host's
                // defaults.
                if (!string.IsNullOrEmpty(virtualDisksLocation))
                {
                    settings["ConfigurationDataRoot"] = virtualDisksLocation;
                    settings["SnapshotDataRoot"] = virtualDisksLocation;
                }

                ManagementBaseObject inParameters = _connection.Wmi.GetMethodParameters(service, "DefineSystem");
                inParameters["SystemSettings"] = settings.GetText(TextFormat.WmiDtd20);
                ManagementBaseObject outParameters = _connection.Wmi.InvokeObject(service, "DefineSystem", inParameters);
                WaitForResult(outParameters, "DefineSystem");
            }

            // The output of DefineSystem isn't read for the new machine; the name lookup attaches
            // it instead, and a miss here throws.
            _computerSystem = FindComputerSystem(name);
            if (_computerSystem == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The virtual machine '{0}' was not found on '{1}' after it was defined", name, _connection.HostName));
            }

            _logger.Info("Virtual machine '{0}' created on '{1}'", name, _connection.HostName);
        }

        public void AddNetworkAdapter(string switchName)
        {
            if (_computerSystem == null)
            {
                throw new InvalidOperationException("The virtual machine wrapper is not attached to a machine");
            }

            ManagementObject service = _connection.Wmi.FindManagementObject("Msvm_VirtualSystemManagementService");
            // The machine's current settings, found through Msvm_SettingsDefineState, are the
            // configuration that both resource additions change. First throws if no settings are
            // related.
            ManagementObject systemSettings = _computerSystem.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState").Cast<ManagementObject>().First();

            // The synthetic port itself, from the host's default (template) settings.
            ManagementObject portTemplate = GetDefaultSettings("Msvm_SyntheticEthernetPortSettingData");
            portTemplate["ElementName"] = "Network Adapter";
            // The port gets a new GUID identifier in braces. Its resulting path is kept because
            // the switch connection below names it as Parent.
            portTemplate["VirtualSystemIdentifiers"] = new[] { Guid.NewGuid().ToString("B") };
            string portPath = AddResourceSettings(service, systemSettings, portTemplate);

            // Without a switch name, the adapter stays unconnected and the method ends after the
            // first addition.
            if (string.IsNullOrEmpty(switchName))
            {
                _logger.Debug("Network adapter added to '{0}' without a connection", _computerSystem["ElementName"]);
                return;
            }

            // The switch is looked up by its display name, and the first match is used. Single
            // quotes are backslash-escaped so the name stays inside the WQL string literal.
            ManagementObject virtualSwitch = _connection.Wmi.ExecuteQuery(
                string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_VirtualEthernetSwitch WHERE ElementName = '{0}'", switchName.Replace("'", "\\'")), true)
                .FirstOrDefault();
            if (virtualSwitch == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The virtual switch '{0}' was not found on '{1}'", switchName, _connection.HostName));
            }

            // The connection of the port to the switch.
            ManagementObject connectionTemplate = GetDefaultSettings("Msvm_EthernetPortAllocationSettingData");
            // Parent ties this allocation to the port added above, and HostResource ties it to the
            // switch's WMI path.
            connectionTemplate["Parent"] = portPath;
            connectionTemplate["HostResource"] = new[] { virtualSwitch.Path.Path };
            AddResourceSettings(service, systemSettings, connectionTemplate);
            _logger.Debug("Network adapter added to '{0}' on switch '{1}'", _computerSystem["ElementName"], switchName);
        }

        public void Dispose()
        {
            if (_computerSystem != null)
            {
                _computerSystem.Dispose();
                _computerSystem = null;
            }
        }

        private ManagementObject FindComputerSystem(string name)
        {
            return _connection.Wmi.ExecuteQuery(
                string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine' AND ElementName = '{0}'", name.Replace("'", "\\'")), true)
                .FirstOrDefault();
        }

        /// <summary>
        /// The host's template instance of a class is the one whose InstanceID ends with Default.
        /// Callers change the returned copy locally and send it as text; the template is not
        /// written back.
        /// </summary>
        private ManagementObject GetDefaultSettings(string className)
        {
            ManagementObject template = _connection.Wmi.ExecuteQuery(
                string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE InstanceID LIKE '%Default'", className), true)
                .FirstOrDefault();
            if (template == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The host '{0}' has no default {1}", _connection.HostName, className));
            }

            return template;
        }

        /// <summary>
        /// Returns the WMI path of the first setting created, or null when the output lists none.
        /// ResultingResourceSettings is read only after the job has finished successfully.
        /// </summary>
        private string AddResourceSettings(ManagementObject service, ManagementObject systemSettings, ManagementObject resourceSettings)
        {
            ManagementBaseObject inParameters = _connection.Wmi.GetMethodParameters(service, "AddResourceSettings");
            inParameters["AffectedConfiguration"] = systemSettings.Path.Path;
            inParameters["ResourceSettings"] = new[] { resourceSettings.GetText(TextFormat.WmiDtd20) };
            ManagementBaseObject outParameters = _connection.Wmi.InvokeObject(service, "AddResourceSettings", inParameters);
            WaitForResult(outParameters, "AddResourceSettings");

            var resulting = outParameters["ResultingResourceSettings"] as string[];
            return resulting != null ? resulting.FirstOrDefault() : null;
        }

        private void WaitForResult(ManagementBaseObject outParameters, string methodName)
        {
            // Any ReturnValue other than Completed or JobStarted throws, with the value in the
            // message.
            uint returnValue = Convert.ToUInt32(outParameters["ReturnValue"], CultureInfo.InvariantCulture);
            if (returnValue == Completed)
            {
                return;
            }

            if (returnValue != JobStarted)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} failed on '{1}' with return value {2}", methodName, _connection.HostName, returnValue));
            }

            // The job's path comes from the output parameters. Once a machine is attached, the job
            // is read through the machine's scope; before that, during DefineSystem, the job's own
            // scope is kept.
            using (var job = new ManagementObject((string)outParameters["Job"]))
            {
                job.Scope = _computerSystem != null ? _computerSystem.Scope : job.Scope;
                while (true)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    // Get refreshes the instance on each pass, so JobState reflects the host's
                    // current value.
                    job.Get();
                    ushort state = Convert.ToUInt16(job["JobState"], CultureInfo.InvariantCulture);
                    if (state != JobStateNew && state != JobStateStarting && state != JobStateRunning)
                    {
                        if (state != JobStateCompleted)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} failed on '{1}': {2} (error {3})", methodName, _connection.HostName, job["ErrorDescription"], job["ErrorCode"]));
                        }

                        return;
                    }

                    // Sleeps 500 ms between polls but wakes at once on cancellation. The next pass
                    // then throws OperationCanceledException.
                    _cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
                }
            }
        }
    }
}
