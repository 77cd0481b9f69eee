using System;


namespace Replay.Core.Implementation.Snmp.Enums
{
	/// <summary>
	/// Defines SNMP version settings
	/// </summary>
	[Serializable]
	public enum SnmpVersion
	{
		/// <summary>
		/// SNMP version 1 (SNMP v1, RFC 1157)
		/// </summary>
		V1 = 0x00,

		/// <summary>
		/// SNMP version 2 (SNMP v2)
		/// </summary>
		V2 = 0x01,

		/// <summary>
		/// SNMP version 2 Class Communication (SNMP v2c, RFC 1445)
		/// </summary>
		V2C = 0x02,

		/// <summary>
		/// SNMP version 3
		/// </summary>
		V3 = 0x03
	}
}
