/*
 * A cursor over raw SNMP bytes where each Expect method reads the next element of the named kind.
 * The ids returned by ExpectSequenceBegin are later passed to ExpectEnd or IsEndOf.
 */
using Replay.Core.Implementation.Snmp.DataObjects;

namespace Replay.Core.Implementation.Snmp.Parser
{
	public interface ISnmpRawDataScanner
	{
		bool IsAtEnd { get; }

		bool IsFinished { get; }

		int ExpectSequenceBegin();

		SnmpScanSegmentInfo ExpectPduBegin();

		void ExpectEnd(int id);

		int ExpectInt32();

		SnmpOctetString ExpectOctetString();

		SnmpObjectIdentifier ExpectObjectIdentifier();

		void ExpectNull();

		void ExpectEndMarker();

		void ExpectDataEnd();

		bool IsEndOf(int id);
	}
}
