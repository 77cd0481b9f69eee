/*
 * Creates a scanner over a given raw byte buffer.
 */
namespace Replay.Core.Implementation.Snmp.Parser
{
	public interface ISnmpRawDataScannerFactory
	{
		ISnmpRawDataScanner Create(byte[] rawData);
	}
}
