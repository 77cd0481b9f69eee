/*
 * Decides how an existing queue entry should be upgraded when a matching new request arrives. It
 * gathers into one flag set each capability the new request has and the entry lacks (forced, base
 * image, SQL or Exchange log truncation), plus a retry marker. It then picks the result from the
 * entry's status. A queued entry always gets PriorityUp added. A running entry only accepts
 * priority, forcing or retry changes and otherwise yields CannotBePromoted.
 */
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public class PromotingStateMachine : IPromotingStateMachine
    {
        #region Implementation of IPromotingStateMachine

        public PromotingToken Go(ITransferQueueEntry suspectInRelevance, TransferRequest request)
        {
            var to = PromotingTypes.None;

            if (request.IsForced && !suspectInRelevance.Request.IsForced)
            {
                to |= PromotingTypes.Forced;
            }

            if (request.IsBaseImage && !suspectInRelevance.Request.IsBaseImage)
            {
                to |= PromotingTypes.BaseImage;
            }

            if (request.LogTruncationTargets.HasFlag(Common.Contracts.Transfer.TargetComponentTypes.Sql) &&
                !suspectInRelevance.Request.LogTruncationTargets.HasFlag(Common.Contracts.Transfer.TargetComponentTypes.Sql))
            {
                to |= PromotingTypes.SqlLogTruncation;
            }

            if (request.LogTruncationTargets.HasFlag(Common.Contracts.Transfer.TargetComponentTypes.Exchange) &&
                !suspectInRelevance.Request.LogTruncationTargets.HasFlag(Common.Contracts.Transfer.TargetComponentTypes.Exchange))
            {
                to |= PromotingTypes.ExchangeLogTruncation;
            }

            // RetryUp applies only when neither side is forced; a forced request is already
            // covered by the Forced flag above.
            if (request.IsRetry && !request.IsForced && !suspectInRelevance.Request.IsForced)
            {
                to |= PromotingTypes.RetryUp;
            }

            // A running entry cannot take on new base-image or log-truncation work.
            if (suspectInRelevance.Status == TransferQueueEntryStatus.InProgress)
            {
                if (to == PromotingTypes.None)
                {
                    return new PromotingToken(PromotingTypes.PriorityUp);
                }

                // Example: the entry is in progress and the request adds Forced and BaseImage, so
                // this test fails and the result is CannotBePromoted. With Forced alone, the
                // result is Forced|PriorityUp.
                if ((to.HasFlag(PromotingTypes.Forced) || to.HasFlag(PromotingTypes.RetryUp))
                    &&
                    (!to.HasFlag(PromotingTypes.BaseImage) && !to.HasFlag(PromotingTypes.ExchangeLogTruncation) && !to.HasFlag(PromotingTypes.SqlLogTruncation)))
                {
                    return new PromotingToken(to | PromotingTypes.PriorityUp);
                }

                return new PromotingToken.CannotBePromoted();
            }

            // Any status other than InProgress is promoted, even when no capability flag was set,
            // in which case the result is PriorityUp alone.
            return new PromotingToken(to | PromotingTypes.PriorityUp);
        }

        #endregion
    }
}
