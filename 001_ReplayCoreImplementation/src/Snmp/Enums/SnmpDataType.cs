namespace Replay.Core.Implementation.Snmp.Enums
{
	/// <summary>
	/// Defines SNMP data types
	/// </summary>
	public enum SnmpDataType
	{
		/// <summary>
		/// End marker for indefinite sequences
		/// </summary>
		EndMarker = 0x00,

		/// <summary>
		/// Integer number, positive or negative, signed 32-bit
		/// </summary>
		Integer32 = 0x02,

		/// <summary>
		/// Sequence of bytes
		/// </summary>
		OctetString = 0x04,

		/// <summary>
		/// A null pointer. Represents a not-reached variable default value
		/// </summary>
		Null = 0x05,

		/// <summary>
		/// Object identifier for data exchange containers
		/// </summary>
		ObjectIdentifier = 0x06,

		/// <summary>
		/// Data sequence container. Container itself is nameless
		/// </summary>
		Sequence = 0x30,

		/// <summary>
		/// IP address
		/// </summary>
		IpAddress = 0x40,

		/// <summary>
		/// Counter (unsigned 32-bit)
		/// </summary>
		Counter32 = 0x41,

		/// <summary>
		/// Gauge (unsigned 32-bit). Can be incremented and decremented but only to the maximum value. When it reaches the
		/// maximum value, it does not further increment.
		/// </summary>
		Gauge32 = 0x42,

		/// <summary>
		/// Time ticks (unsigned 32-bit). Represents time in tenth of seconds
		/// </summary>
		TimeTicks = 0x43,

		/// <summary>
		/// Arbitrary ASN.1 encoded value (implementation-defined)
		/// </summary>
		Opaque = 0x44,

		/// <summary>
		/// Network address
		/// </summary>
		NetAddress = 0x45,

		/// <summary>
		/// Counter (unsigned 64-bit)
		/// </summary>
		Counter64 = 0x46,

		/// <summary>
		/// Integer number, positive, unsigned 32-bit
		/// </summary>
		UInt32 = 0x47,

		/// <summary>
		/// Represents missing value of requested SNMP object
		/// </summary>
		NoSuchObject = 0x80,

		/// <summary>
		/// Represents missing value of requested SNMP instance
		/// </summary>
		NoSuchInstance = 0x81,

		/// <summary>
		/// Represents end of stack of requested SNMP objects
		/// </summary>
		EndOfMibView = 0x82,

		/// <summary>
		/// Begin of GET request
		/// </summary>
		Get = 0xA0,

		/// <summary>
		/// Begin of GET NEXT request
		/// </summary>
		GetNext = 0xA1,

		/// <summary>
		/// Response from SNMP agent
		/// </summary>
		Response = 0xA2,

		/// <summary>
		/// Begin of SET request
		/// </summary>
		Set = 0xA3,

		/// <summary>
		/// Trap with SNMP version 1
		/// </summary>
		TrapV1 = 0xA4,

		/// <summary>
		/// Begin of GET BULK request
		/// </summary>
		GetBulk = 0xA5,

		/// <summary>
		/// INFORM primitive (do not mix with SNMP event messages)
		/// </summary>
		Inform = 0xA6,

		/// <summary>
		/// Trap with SNMP version 2 or 3
		/// </summary>
		TrapV2 = 0xA7,

		/// <summary>
		/// REPORT primitive
		/// </summary>
		Report = 0xA8,
	}
}
