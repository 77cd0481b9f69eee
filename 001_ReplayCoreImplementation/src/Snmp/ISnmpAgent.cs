/*
 * Contract of an SNMP agent. It is started on an incoming port with a community and later stopped,
 * reports its uptime, and sends traps to a receiver.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp
{
	public interface ISnmpAgent
	{
		TimeSpan Uptime { get; }

		void Start(int portIncoming, string community);

		void Stop();

		void SendTrap(SnmpOctetString community, SnmpObjectIdentifier enterprise, SnmpGenericTrap genericCode, int specific,
			IDictionary<SnmpObjectIdentifier, ISnmpDataObject> variableBindings, IPEndPoint receiver);
	}
}
