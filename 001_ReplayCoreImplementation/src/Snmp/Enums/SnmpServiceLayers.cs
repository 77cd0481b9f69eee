/*
 * Bit flags with one bit per network layer, so layers combine; for example Physical | Network
 * equals 1 + 4 = 5.
 */
using System;

namespace Replay.Core.Implementation.Snmp.Enums
{
	[Flags]
	public enum SnmpServiceLayers
	{
		Physical = 1 << 0,
		DataLink = 1 << 1,
		Network = 1 << 2,
		Transport = 1 << 3,
		Session = 1 << 4,
		Presentation = 1 << 5,
		Application = 1 << 6
	}
}
