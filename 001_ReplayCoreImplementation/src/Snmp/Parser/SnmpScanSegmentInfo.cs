/*
 * Immutable pair returned when a PDU begins: the type code that was read, and the frame id the
 * caller must later pass to IsEndOf and ExpectEnd.
 */
using Replay.Core.Implementation.Snmp.Enums;

namespace Replay.Core.Implementation.Snmp.Parser
{
    public class SnmpScanSegmentInfo
    {
        private readonly SnmpDataType _snmpDataType;
        private readonly int _id;

        public SnmpScanSegmentInfo(SnmpDataType snmpDataType, int id)
        {
            _snmpDataType = snmpDataType;
            _id = id;
        }

        public SnmpDataType SnmpDataType
        {
            get { return _snmpDataType; }
        }

        public int Id
        {
            get { return _id; }
        }
    }
}
