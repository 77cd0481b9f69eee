/*
 * PromotingTypes is a flags enum, so reasons combine by bitwise OR; for example, Forced |
 * BaseImage gives 3. Go weighs a queue entry against a request and returns a PromotingToken.
 */
using System;
using Replay.Core.Contracts.Transfer;

namespace Replay.Core.Implementation.Transfer.Queuing.Contracts
{
    [Flags]
    public enum PromotingTypes
    {
        None = 0b_0000_0000,
        Forced = 0b_0000_0001,
        BaseImage = 0b_0000_0010,
        SqlLogTruncation = 0b_0000_0100,
        ExchangeLogTruncation =0b_0000_1000,
        RetryUp = 0b_0001_0000,
        PriorityUp = 0b_0010_0000,
    }
    public interface IPromotingStateMachine
    {
        PromotingToken Go(ITransferQueueEntry suspectInRelevance, TransferRequest request);
    }
}
