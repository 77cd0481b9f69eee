/*
 * Builds the event detail shown for a transfer request from its agent id, retry number, forced
 * flag, image type, log truncation targets and volume names, using localized labels.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer.Queuing.Contracts;
using Replay.Common.Implementation.Utilities;

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public class TransferRequestEventDetailInfoSelector : ITransferRequestEventDetailInfoSelector
    {
        public TransferEventDetailsInfo SelectInfo(TransferRequest request)
        {
            // RequestType joins the retry label, a space and Forced or Scheduled; on a first
            // attempt the retry label is empty, so the text starts with the space. The log
            // truncation label is empty when LogTruncationTargets is 0.
            return new TransferEventDetailsInfo
            {
                AgentIds = new AgentIdsCollection { request.AgentId },
                RequestType = SelectLocalizedRetryName(request) + " " + (request.IsForced ? TransferLocalization.Forced : TransferLocalization.Scheduled),
                ImageType = request.IsBaseImage ? TransferLocalization.BaseImage : TransferLocalization.Incremental,
                WithLogTruncationLabel = request.LogTruncationTargets == 0 ? string.Empty : TransferLocalization.WithLogTruncationEventLabel,
                VolumeNames = request.VolumeNames.ToString()
            };
        }

        /// <summary>
        /// A nonzero retry number such as 2 yields the converter's text for 2, a space and the
        /// Retrying label; zero yields an empty string.
        /// </summary>
        public string SelectLocalizedRetryName(TransferRequest request)
            => request.RetryNumber != 0 ? IntToNumberConverter.Convert(request.RetryNumber) + " " + TransferLocalization.Retrying : string.Empty;
    }
}
