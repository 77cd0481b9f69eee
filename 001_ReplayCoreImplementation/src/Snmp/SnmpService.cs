/*
 * Registers three read-on-demand objects of the MIB-II system group in the store when it is
 * constructed. It then starts or stops the agent to match the configuration, both at Initialize
 * and whenever the configuration changes after that. Alert traps take their receiver, community
 * and enterprise identifier from the current configuration each time one is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Snmp;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Store;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Snmp
{
	/// <summary>
	/// Runs the SNMP agent of the core when enabled (answering GET and GET-NEXT for the system
	/// group) and sends alerts as enterprise-specific traps to the configured receiver.
	/// </summary>
	public class SnmpService : ConfigurableService<SnmpConfiguration>, ISnmpService
	{
		/// <summary>
		/// The configuration section name passed to the base service.
		/// </summary>
		public const string ServiceConfigurationName = "SnmpService";

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		/// <summary>
		/// The instances sysDescr.0, sysUpTime.0 and sysName.0 of the standard system group.
		/// </summary>
		private static readonly SnmpObjectIdentifier SysDescr = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 1, 0);
		private static readonly SnmpObjectIdentifier SysUpTime = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 3, 0);
		private static readonly SnmpObjectIdentifier SysName = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 5, 0);

		private readonly ISnmpAgent _agent;
		private readonly SnmpDataObjectStore _store;
		/// <summary>
		/// Set only after Start succeeds, so Stop is called only on an agent that is running.
		/// </summary>
		private bool _isRunning;

		public SnmpService(IConfigurationService configurationService, ISnmpAgent agent, SnmpDataObjectStore store)
			: base(configurationService, ServiceConfigurationName)
		{
			_agent = agent;
			_store = store;
			// The getters run at each request, so uptime is always current and the machine name is
			// read at that time.
			_store.Register(SysDescr, () => new SnmpOctetString("Backup and recovery core"));
			_store.Register(SysUpTime, () => new SnmpTimeTicks(_agent.Uptime));
			_store.Register(SysName, () => new SnmpOctetString(Environment.MachineName));
		}

		public override void Initialize()
		{
			base.Initialize();
			ApplyAgentState(CurrentConfiguration);
		}

		/// <summary>
		/// Sends the alert message (enterprise .1) and its level (enterprise .2) as a trap; nothing
		/// is sent when no trap receiver is configured.
		/// </summary>
		public void SendAlertTrap(int specific, string message, EventLevel level)
		{
			var configuration = CurrentConfiguration;
			if (configuration == null || string.IsNullOrEmpty(configuration.TrapReceiverHost))
			{
				_logger.Debug("No SNMP trap receiver is configured; trap {0} is not sent", specific);
				return;
			}
			// Parsed on every call, so a changed enterprise identifier applies to the next trap.
			var enterprise = ParseOid(configuration.EnterpriseOid);
			var bindings = new Dictionary<SnmpObjectIdentifier, ISnmpDataObject>
			{
				{ new SnmpObjectIdentifier(enterprise.Nodes.Concat(new uint[] { 1 })), new SnmpOctetString(message ?? string.Empty) },
				{ new SnmpObjectIdentifier(enterprise.Nodes.Concat(new uint[] { 2 })), new SnmpInteger32((int)level) }
			};
			// The host is resolved on every send, and a failed lookup throws to the caller.
			var receiver = new IPEndPoint(ResolveAddress(configuration.TrapReceiverHost), configuration.TrapReceiverPort);
			_agent.SendTrap(new SnmpOctetString(configuration.TrapCommunity ?? SnmpConfiguration.DefaultCommunity), enterprise,
				SnmpGenericTrap.EnterpriseSpecific, specific, bindings, receiver);
		}

		protected override void ApplyConfiguration(SnmpConfiguration oldConfiguration, SnmpConfiguration newConfiguration)
		{
			base.ApplyConfiguration(oldConfiguration, newConfiguration);
			// Before Initialize, Initialize applies the state itself, so the agent is never
			// started twice.
			if (IsInitialized)
			{
				ApplyAgentState(newConfiguration);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Stops the agent only if it is running.
			if (disposing && _isRunning)
			{
				_agent.Stop();
				_isRunning = false;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Always stops a running agent first, so a changed port or community takes effect on the
		/// restart. A failed start is logged and leaves _isRunning false, and the service goes on
		/// without an agent.
		/// </summary>
		private void ApplyAgentState(SnmpConfiguration configuration)
		{
			if (_isRunning)
			{
				_agent.Stop();
				_isRunning = false;
			}
			if (configuration != null && configuration.IsEnabled)
			{
				try
				{
					_agent.Start(configuration.Port, configuration.Community);
					_isRunning = true;
					_logger.Info("SNMP agent listens on port {0}", configuration.Port);
				}
				catch (Exception e)
				{
					_logger.ErrorException(e, "Failed to start the SNMP agent on port {0}", configuration.Port);
				}
			}
		}

		private static SnmpObjectIdentifier ParseOid(string oid)
		{
			var text = string.IsNullOrEmpty(oid) ? SnmpConfiguration.DefaultEnterpriseOid : oid;
			// Leading and trailing dots are ignored, so ".1.3.6.1." gives nodes 1, 3, 6, 1. A
			// non-numeric part makes uint.Parse throw FormatException.
			return new SnmpObjectIdentifier(text.Trim('.').Split('.').Select(uint.Parse));
		}

		private static IPAddress ResolveAddress(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
			{
				return address;
			}
			// First throws InvalidOperationException when the host has no IPv4 address.
			return Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
		}
	}
}
