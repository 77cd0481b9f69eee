namespace Replay.Core.Implementation.Snmp.Enums
{
	/// <summary>
	/// Defines possible errors which can be returned on SNMP PDU
	/// </summary>
	public enum SnmpError
	{
		/// <summary>
		/// Values follow the SNMP PDU error-status field, so they must not be renumbered.
		/// </summary>
		NoError = 0,

		TooBig = 1,

		NoSuchName = 2,

		BadValue = 3,

		ReadOnly = 4,

		GenError = 5,

		NoAccess = 6,

		WrongType = 7,

		WrongLength = 8,

		WrongEncoding = 9,

		WrongValue = 10,

		NoCreation = 11,

		InconsistentValue = 12,

		ResourceUnavailable = 13,

		CommitFailed = 14,

		UndoFailed = 15,

		AuthorizationError = 16,

		NotWritable = 17,

		InconsistentName = 18,
	}
}
