/*
 * Finds out whether the agent service on a remote machine is running, stopped or unknown, probing
 * Windows hosts over WMI and other hosts over SSH. SelectAgentServiceState first checks that the
 * host name resolves through DNS and turns a resolution failure into an AgentConnectionException.
 * A machine-level environment variable, when present, skips the probing and answers Running. When
 * the OS family is Unknown, both probes run in parallel and a result from whichever succeeds is
 * used. Otherwise only the probe that matches the OS runs, and its exceptions reach the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.SSHClient;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Implementation.Agents;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using State = Replay.Common.Contracts.WmiApi.Services.State;

namespace Replay.Core.Implementation.PushInstall
{
    public class AgentServiceStateSelector : IAgentServiceStateSelector
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        private readonly IWhiteLabelingService _whiteLabelingService;

        public AgentServiceStateSelector(
            IWmiWrapperFactory wmiWrapperFactory,
            IWhiteLabelingService whiteLabelingService)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _whiteLabelingService = whiteLabelingService;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        public State SelectAgentServiceState(MachineInfo machine)
        {
            try
            {
                // PUSH-5246
                Dns.GetHostAddresses(machine.HostName);
            }
            catch (SocketException ex)
            {
                // Can be single label host names and some DNS issues.
                _logger.WarnException(
                    ex,
                    "Can not resolve hostname {0}. Probably there is some dns issue",
                    machine.HostName);

                throw new AgentConnectionException(
                    SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.CanNotResolveAgentHostName, machine.HostName), ex);
            }

            // Only a null result, meaning the variable is absent at machine scope, falls through
            // to the real service check.
            string sshAgentInstallation = Environment.GetEnvironmentVariable("aa_disable_service_check", EnvironmentVariableTarget.Machine);

            if (sshAgentInstallation != null)
            {
                return State.Running;
            }

            if (machine.OperatingSystem == OperatingSystemFamily.Unknown)
            {
                // If we don't know what's the OS, it's likely the host is unreachable (e.g. due to a firewall rule).
                // Doing them in parallel means we only wait for the timeout of one of them, even if the other
                // protocol isn't banned on the server (e.g. because "Windows Remote Management" and "File and printer sharing"
                // are enabled but "OpenSSH server" is not; in this case a WMI connection would succeed).
                State state = State.Unknown;
                // A probe that throws leaves state and stateDetermined untouched; when both probes
                // succeed, the later assignment decides the returned state.
                bool stateDetermined = false;
                Task windowsTask = null;
                Task linuxTask = null;
                try
                {
                    windowsTask = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            state = DetermineStateWindows(machine);
                            stateDetermined = true;
                        }
                        catch (Exception)
                        {
                            //Doesn't matter what kind of exception happened
                        }
                    });

                    linuxTask = Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            state = DetermineStateLinux(machine);
                            stateDetermined = true;
                        }
                        catch (Exception)
                        {
                            //Doesn't matter what kind of exception happened
                        }
                    });

                    // Both probes swallow every exception, so WaitAll returns normally and this
                    // call takes as long as the slower probe.
                    Task.WaitAll(windowsTask, linuxTask);
                }
                finally
                {
                    // The null checks cover StartNew throwing before a task was assigned.
                    if (windowsTask != null)
                    {
                        windowsTask.Dispose();
                    }

                    if (linuxTask != null)
                    {
                        linuxTask.Dispose();
                    }
                }

                // A Windows probe that finds no agent service still counts as determined and
                // returns Unknown; the exception below is thrown only when both probes threw.
                if (stateDetermined)
                {
                    return state;
                }

                _logger.Info("Failed to connect to host '{0}' using both SSH and WMI. Possibly host is unreachable or connection is blocked.", machine.HostName);
                throw new InvalidOperationException(PushInstallLocalization.NoConnectionCouldBeMade);
            }

            // With a known OS family only the matching probe runs, and any exception it throws
            // reaches the caller.
            return machine.OperatingSystem.IsWindows() ?
                DetermineStateWindows(machine) : DetermineStateLinux(machine);
        }

        private State DetermineStateWindows(MachineInfo machine)
        {
            var wmi = _wmiWrapperFactory.Create(machine.HostName, machine.Credentials.UserName, machine.Credentials.PasswordDecrypted);
            // Tries the current agent service name, then the short company name joined to the
            // agent product name, then the obsolete name; the first service found is used.
            var agent = wmi.GetServiceInfo(_whiteLabelingService.WhiteLabelingInfo.AgentServiceName) ??
                wmi.GetServiceInfo(WhiteLabelStrings.ShortCompanyName + WhiteLabelStrings.AgentProductName) ??
                wmi.GetServiceInfo(WhiteLabelStrings.ObsoleteAgentServiceName);

            // No matching service, or a service without a state, gives Unknown.
            return agent?.State ?? State.Unknown;
        }

        private State DetermineStateLinux(MachineInfo machine)
        {
            // Uses the machine's SSH port and decrypted credentials, the same credentials the WMI
            // probe uses.
            var sshSessionParameters = new SshSessionParameters()
            {
                Host = machine.HostName,
                UserName = machine.Credentials.UserName,
                Password = machine.Credentials.PasswordDecrypted,
                Port = machine.SshPort,
            };

            RemoteLinuxMachine remoteLinuxMachine = null;
            try
            {
                // GetCached is paired with ReleaseCached in the finally block, so the cached
                // connection is released on every return and on any exception thrown after it was
                // obtained.
                remoteLinuxMachine = RemoteLinuxMachine.GetCached(sshSessionParameters, SshChannelType.Akiva, ElevationRequestStrategy.IfNeeded);
                bool isSma = remoteLinuxMachine.ServiceManager.CheckIfServiceInstalled(_whiteLabelingService.WhiteLabelingInfo.AgentServiceNameLinux);

                if (!isSma)
                {
                    // An agent service that is not installed maps to Unknown, matching the
                    // not-found result of the Windows probe.
                    return State.Unknown;
                }
                else
                {
                    bool isSmaRunning = remoteLinuxMachine.ServiceManager.CheckIfServiceRunning(_whiteLabelingService.WhiteLabelingInfo.AgentServiceNameLinux);
                    return isSmaRunning ? State.Running : State.Stopped;
                }
            }
            finally
            {
                if (remoteLinuxMachine != null)
                {
                    remoteLinuxMachine.ReleaseCached();
                }
            }
        }
    }
}
