/*
 * Checks StreamHashReader, which hands a request stream to the function it was built with and then
 * reads the answer stream that function returns. Answer builds such an answer: a four-byte record
 * count from BitConverter, then the given number of bytes counting up from 1, so that each 16-byte
 * fingerprint can be recognised. The tests show that the asked blocks, which are the set bits of
 * the bitmap, come back in order with their fingerprints and are cut to the record count. They
 * also show how short, piecemeal, empty and cancelled reads behave.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Implementation.Transfer.Restart;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// A restarted transfer asks the agent for the fingerprints of the blocks it wants to check:
    /// the request is the saved bitmap, the answer a record count followed by one 16-byte MD5 each.
    /// </summary>
    public class StreamHashReaderTests
    {
        private static Stream Answer(uint records, int bytes)
        {
            var answer = new MemoryStream();
            answer.Write(BitConverter.GetBytes(records), 0, sizeof(uint));
            // Bytes 1 up to the given count, so each fingerprint's position in the answer can be
            // checked.
            answer.Write(Enumerable.Range(1, bytes).Select(b => (byte)b).ToArray(), 0, bytes);
            answer.Position = 0;
            return answer;
        }

        [Fact]
        public void ReadsTheFingerprintOfTheFirstAskedBlock()
        {
            var blocks = new Bitmap(16UL);
            blocks.SetAt(3, true);
            blocks.SetAt(9, true);
            long requestLength = 0;
            var reader = new StreamHashReader(request => { requestLength = request.Length; return Answer(1, 16); });

            var result = reader.Read(blocks, CancellationToken.None);

            // Blocks 3 and 9 were asked, but only one record came back, so only the first set bit,
            // 3, is paired with a fingerprint and returned.
            Assert.Equal(new ulong[] { 3 }, result.Item1);
            Assert.Equal(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray(), result.Item2);
            // The request built from the bitmap is not empty.
            Assert.True(requestLength > 0);
        }

        [Fact]
        public void EachFingerprintIsPairedWithItsAskedBlock()
        {
            var blocks = new Bitmap(16UL);
            blocks.SetAt(3, true);
            blocks.SetAt(4, true);
            blocks.SetAt(9, true);

            var result = new StreamHashReader(request => Answer(3, 48)).Read(blocks, CancellationToken.None);

            // Three records for three set bits give 48 bytes, paired in bit order 3, 4, 9.
            Assert.Equal(new ulong[] { 3, 4, 9 }, result.Item1);
            Assert.Equal(48, result.Item2.Length);
        }

        private sealed class PieceByPieceStream : MemoryStream
        {
            public PieceByPieceStream(byte[] bytes)
                : base(bytes)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Each call returns at most 4 bytes, so a 16-byte fingerprint takes four reads,
                // and the reader must keep reading until it has all of it.
                return base.Read(buffer, offset, Math.Min(count, 4));
            }
        }

        [Fact]
        public void AnAnswerThatArrivesInPiecesIsReadWhole()
        {
            var blocks = new Bitmap(16UL);
            blocks.SetAt(3, true);

            var result = new StreamHashReader(request => new PieceByPieceStream(((MemoryStream)Answer(1, 16)).ToArray())).Read(blocks, CancellationToken.None);

            Assert.Equal(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray(), result.Item2);
        }

        [Fact]
        public void AnswerWithoutItsRecordCountIsRefused()
        {
            var blocks = new Bitmap(16UL);
            blocks.SetAt(0, true);

            // Two bytes are too few to hold the four-byte record count.
            Assert.Throws<EndOfStreamException>(() => new StreamHashReader(request => new MemoryStream(new byte[2])).Read(blocks, CancellationToken.None));
        }

        [Fact]
        public void NoBlockToReadIsRefused()
        {
            var reader = new StreamHashReader(request => Answer(0, 0));

            // A bitmap with no bit set asks for nothing, and the reader refuses it.
            Assert.Throws<InvalidOperationException>(() => reader.Read(new Bitmap(16UL), CancellationToken.None));
        }

        [Fact]
        public void CancelledReadAsksTheAgentNothing()
        {
            var blocks = new Bitmap(16UL);
            blocks.SetAt(0, true);
            var asked = false;
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            // The token is already cancelled, so the reader throws before the answer function
            // runs.
            Assert.ThrowsAny<OperationCanceledException>(() => new StreamHashReader(request => { asked = true; return Answer(1, 16); }).Read(blocks, cancelled.Token));
            Assert.False(asked);
        }
    }
}
