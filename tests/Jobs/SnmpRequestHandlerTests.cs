/*
 * Gives SnmpRequestHandler a data object store with two object identifiers, each registered with a
 * function that returns an octet string, and checks its answers to Get and GetNext requests. Every
 * response carries the request's id back along with its error status and variable bindings. The
 * last two tests cover the binary form: the bytes of an integer, and a GetNext request that is
 * encoded and parsed back by SnmpMessageParser into the same id, community and variables.
 */
using System.Linq;
using Replay.Core.Implementation.Snmp;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Messages;
using Replay.Core.Implementation.Snmp.Parser;
using Replay.Core.Implementation.Snmp.Store;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class SnmpRequestHandlerTests
    {
        private static readonly SnmpObjectIdentifier SysDescr = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 1, 0);
        private static readonly SnmpObjectIdentifier SysName = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 5, 0);

        private static SnmpRequestHandler CreateHandler()
        {
            // The store is built over an SnmpTrie, and each value is registered as a function
            // rather than as a value.
            var store = new SnmpDataObjectStore(new SnmpTrie());
            store.Register(SysDescr, () => new SnmpOctetString("core"));
            store.Register(SysName, () => new SnmpOctetString("host"));
            return new SnmpRequestHandler(store);
        }

        [Fact]
        public void GetAnswersTheRequestedObject()
        {
            var request = new SnmpRequestGet(new SnmpOctetString("public"), 7, SnmpError.NoError, 0, new[] { SysName });

            var response = (ISnmpRequestOrResponse)CreateHandler().HandleGet(request);

            Assert.Equal(SnmpError.NoError, response.ErrorStatus);
            // The response repeats the request's id, 7.
            Assert.Equal(7, response.Id);
            var binding = response.VariableBindings.Single();
            Assert.Equal(SysName, binding.Key);
            Assert.Equal("host", binding.Value.ToString());
        }

        [Fact]
        public void GetOfAnUnknownObjectReportsNoSuchNameAtItsPosition()
        {
            var unknown = new SnmpObjectIdentifier(1, 3, 6, 1, 2, 1, 1, 9, 0);
            var request = new SnmpRequestGet(new SnmpOctetString("public"), 8, SnmpError.NoError, 0, new[] { SysName, unknown });

            var response = (ISnmpRequestOrResponse)CreateHandler().HandleGet(request);

            Assert.Equal(SnmpError.NoSuchName, response.ErrorStatus);
            // The error index counts variables from 1: the unknown identifier is the second of
            // two, so the index is 2.
            Assert.Equal(2, response.ErrorIndex);
        }

        [Fact]
        public void GetNextAnswersTheFollowingObject()
        {
            var request = new SnmpRequestGetNext(new SnmpOctetString("public"), 9, SnmpError.NoError, 0, new[] { SysDescr });

            var response = CreateHandler().HandleGetNext(request);

            // GetNext on SysDescr answers with SysName, the next registered identifier; the two
            // differ only in their eighth number, 1 before 5.
            Assert.Equal(SysName, response.VariableBindings.Single().Key);
        }

        [Fact]
        public void IntegerIsEncodedInTheFewestTwosComplementBytes()
        {
            // Each encoding is the integer tag 0x02, a length byte, then the content. 128 needs a
            // leading 0x00, because 0x80 alone would read as -128 in two's complement, while -1
            // fits in the single byte 0xFF.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, new SnmpInteger32(128).Binary.ToArray());
            Assert.Equal(new byte[] { 0x02, 0x01, 0xFF }, new SnmpInteger32(-1).Binary.ToArray());
        }
    
        [Fact]
        public void EncodedRequestIsReadBackByTheParser()
        {
            // The id 300 does not fit in one byte, so the round trip also covers a multi-byte
            // integer.
            var request = new SnmpRequestGetNext(new SnmpOctetString("public"), 300, SnmpError.NoError, 0, new[] { SysDescr, SysName });
            var parser = new SnmpMessageParser(new SnmpRawDataScannerFactory(), new SnmpMessageFactory());

            // ParseMessages returns a sequence, and the encoded request must come back as exactly
            // one message.
            var parsed = parser.ParseMessages(request.Binary.ToArray()).Single();

            Assert.IsAssignableFrom<ISnmpRequestGetNext>(parsed);
            Assert.Equal(300, parsed.Id);
            Assert.Equal("public", parsed.Community.ToString());
            Assert.Equal(new[] { SysDescr, SysName }, parsed.Variables.ToArray());
        }
    }
}
