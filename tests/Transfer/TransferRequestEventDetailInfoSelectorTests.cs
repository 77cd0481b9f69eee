/*
 * Checks the retry label built for a transfer request. The retry number gets an English ordinal
 * suffix before the word Retrying: 11 takes th rather than st, and 22 takes nd. A request whose
 * RetryNumber is left unset gets an empty string.
 */
using System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Implementation;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class TransferRequestEventDetailInfoSelectorTests
    {
        [Theory]
        [InlineData(1, "1st Retrying")]
        [InlineData(2, "2nd Retrying")]
        [InlineData(3, "3rd Retrying")]
        [InlineData(11, "11th Retrying")]
        [InlineData(22, "22nd Retrying")]
        public void RetriedTransferIsNamedByItsRetryNumber(int retryNumber, string expected)
        {
            var request = new TransferRequest(Guid.NewGuid(), new VolumeNameCollection()) { RetryNumber = retryNumber };

            Assert.Equal(expected, new TransferRequestEventDetailInfoSelector().SelectLocalizedRetryName(request));
        }

        [Fact]
        public void FirstTryHasNoRetryName()
        {
            var request = new TransferRequest(Guid.NewGuid(), new VolumeNameCollection());

            Assert.Equal(string.Empty, new TransferRequestEventDetailInfoSelector().SelectLocalizedRetryName(request));
        }
    }
}
