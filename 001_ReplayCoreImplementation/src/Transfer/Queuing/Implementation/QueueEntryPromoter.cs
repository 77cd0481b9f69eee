/*
 * Applies a promotion decision to an entry that already matches a new request, instead of queuing
 * the request again. It asks the state machine for a token and returns null when the token is
 * CannotBePromoted. Otherwise it copies each gained capability onto the entry's request and raises
 * a TransferWasPromotedEvent per capability, then merges priority. When nothing beyond priority
 * was gained, it also reports the new request as ignored because a relevant transfer already
 * exists. The same entry instance is returned after it has been changed in place.
 */
using System;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public class QueueEntryPromoter : IQueueEntryPromoter
    {
        private readonly IEventGenerator _eventGenerator;
        private readonly IPromotingStateMachine _promotingStateMachine;
        private readonly ITransferRequestEventDetailInfoSelector _transferRequestEventDetailInfoSelector;

        public QueueEntryPromoter(ITransferRequestEventDetailInfoSelector transferRequestEventDetailInfoSelector,
            IPromotingStateMachine promotingStateMachine, IEventGenerator eventGenerator)
        {
            _transferRequestEventDetailInfoSelector = transferRequestEventDetailInfoSelector;
            _promotingStateMachine = promotingStateMachine;
            _eventGenerator = eventGenerator;
        }

        #region Implementation of IQueueEntryPromoter

        public TransferQueueEntry TryPromote(TransferQueueEntry suspectInRelevance, TransferRequest request)
        {
            PromotingToken promote = _promotingStateMachine.Go(suspectInRelevance, request);

            // Returning null tells the caller that nothing was applied to the entry.
            if (promote is PromotingToken.CannotBePromoted)
            {
                return null;
            }

            // Each call builds fresh detail info from the new request, so each gained flag yields
            // its own event with its own PromotedTo label.
            Action<string> generate = promotedTo => _eventGenerator.GenerateEvent<TransferWasPromotedEvent, TransferWasPromotedEventDetailInfo>(
                new TransferWasPromotedEventDetailInfo(
                    _transferRequestEventDetailInfoSelector.SelectInfo(request))
                {
                    PromotedTo = promotedTo
                });
            if (promote.To.HasFlag(PromotingTypes.Forced))
            {
                generate(TransferLocalization.Forced);
                suspectInRelevance.Request.IsForced = true;
            }
            if (promote.To.HasFlag(PromotingTypes.RetryUp))
            {
                generate(_transferRequestEventDetailInfoSelector.SelectLocalizedRetryName(request));
                // Retry promotion adopts the new request's retry number.
                suspectInRelevance.Request.RetryNumber = request.RetryNumber;
            }
            if (promote.To.HasFlag(PromotingTypes.BaseImage))
            {
                generate(TransferLocalization.BaseImage);
                suspectInRelevance.Request.IsBaseImage = true;
            }
            if (promote.To.HasFlag(PromotingTypes.SqlLogTruncation))
            {
                // Both truncation flags use the same label, so gaining SQL and Exchange together
                // raises two events with identical PromotedTo text.
                generate(TransferLocalization.LogTruncation);
                // The OR keeps any truncation targets the entry already had.
                suspectInRelevance.Request.LogTruncationTargets |= Common.Contracts.Transfer.TargetComponentTypes.Sql;
            }
            if (promote.To.HasFlag(PromotingTypes.ExchangeLogTruncation))
            {
                generate(TransferLocalization.LogTruncation);
                suspectInRelevance.Request.LogTruncationTargets |= Common.Contracts.Transfer.TargetComponentTypes.Exchange;
            }
            if (promote.To.HasFlag(PromotingTypes.PriorityUp))
            {
                suspectInRelevance.Request.PromotePriorityWith(request);
            }

            TransferQueueLogger.RelevantTransferWasPromoted(suspectInRelevance);

            // A token of None or exactly PriorityUp means no capability was gained, so the new
            // request counts as ignored rather than promoted.
            if (promote.To == PromotingTypes.None || promote.To == PromotingTypes.PriorityUp)
            {
                _eventGenerator.GenerateEvent<TransferWasIgnoredRelevantTransferIsExistEvent, TransferWasIgnoredRelevantTransferIsExistEventDetailInfo>(
                    new TransferWasIgnoredRelevantTransferIsExistEventDetailInfo(_transferRequestEventDetailInfoSelector.SelectInfo(request))
                    {
                        RelevantTransferStatus =
                            suspectInRelevance.Status == TransferQueueEntryStatus.InQueue ||
                            suspectInRelevance.Status == TransferQueueEntryStatus.Prepared
                                ? TransferLocalization.TransferStatusInQueue
                                : TransferLocalization.TransferStatusRunning
                    });
                TransferQueueLogger.RelevantTransferExist(suspectInRelevance);
            }

            return suspectInRelevance;
        }

        #endregion
    }
}
