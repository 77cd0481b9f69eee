/*
 * Creates a new scanner for each byte array, so every parse gets its own position and frame stack.
 */
namespace Replay.Core.Implementation.Snmp.Parser
{
    public class SnmpRawDataScannerFactory : ISnmpRawDataScannerFactory
    {
        #region ISnmpRawDataScannerFactory Members

        public ISnmpRawDataScanner Create(byte[] rawData)
        {
            return new SnmpRawDataScanner(rawData);
        }

        #endregion
    }
}
