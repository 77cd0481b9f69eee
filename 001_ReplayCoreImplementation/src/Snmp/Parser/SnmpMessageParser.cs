using System.Collections.Generic;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Exceptions;
using Replay.Core.Implementation.Snmp.Messages;

namespace Replay.Core.Implementation.Snmp.Parser
{
	/// <summary>
	/// Reads the GET and GET-NEXT requests of one datagram: each is a sequence of version,
	/// community and PDU (request id, error status, error index and the variable bindings, whose
	/// values are NULL in a request).
	/// </summary>
	public class SnmpMessageParser : ISnmpMessageParser
	{
		private readonly ISnmpRawDataScannerFactory _scannerFactory;
		private readonly ISnmpMessageFactory _messageFactory;

		public SnmpMessageParser(ISnmpRawDataScannerFactory scannerFactory, ISnmpMessageFactory messageFactory)
		{
			_scannerFactory = scannerFactory;
			_messageFactory = messageFactory;
		}

		public IList<ISnmpRequest> ParseMessages(byte[] rawData)
		{
			var result = new List<ISnmpRequest>();
			var scanner = _scannerFactory.Create(rawData);
			while (!scanner.IsFinished)
			{
				var message = scanner.ExpectSequenceBegin();
				var version = scanner.ExpectInt32();
				if (version != (int)SnmpVersion.V1 && version != (int)SnmpVersion.V2 && version != (int)SnmpVersion.V2C)
				{
					throw new SnmpIncomingMessageSemanticException(string.Format("SNMP version {0} is not supported", version));
				}
				var community = scanner.ExpectOctetString();
				var pdu = scanner.ExpectPduBegin();
				var requestId = scanner.ExpectInt32();
				scanner.ExpectInt32(); // error status, 0 in a request
				scanner.ExpectInt32(); // error index, 0 in a request
				var bindings = scanner.ExpectSequenceBegin();
				var variables = new List<SnmpObjectIdentifier>();
				while (!scanner.IsEndOf(bindings))
				{
					var binding = scanner.ExpectSequenceBegin();
					variables.Add(scanner.ExpectObjectIdentifier());
					scanner.ExpectNull();
					scanner.ExpectEnd(binding);
				}
				scanner.ExpectEnd(bindings);
				scanner.ExpectEnd(pdu.Id);
				scanner.ExpectEnd(message);
				result.Add(_messageFactory.CreateGetRequest(community, (SnmpPduType)pdu.SnmpDataType, requestId, variables));
			}
			return result;
		}
	}
}
