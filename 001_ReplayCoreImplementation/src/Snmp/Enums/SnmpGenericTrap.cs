namespace Replay.Core.Implementation.Snmp.Enums
{
	/// <summary>
	/// The generic trap codes of SNMPv1 (RFC 1157).
	/// </summary>
	public enum SnmpGenericTrap
	{
		ColdStart = 0,

		WarmStart = 1,

		LinkDown = 2,

		LinkUp = 3,

		AuthenticationFailure = 4,

		EgpNeighborLoss = 5,

		EnterpriseSpecific = 6,
	}
}
