/*
 * Base for volume image senders, with a shared calculation of which blocks still need sending.
 * GetBlocksToSend compares the mount's allocated-blocks bitmap with the bitmap of blocks already
 * on the receiving side. It falls back to a simplified calculation when the precise one throws or
 * does not add up, and returns every allocated block when even that fails.
 */
using Replay.Common.Containers.Implementation.UniqueCollections;
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
  public abstract class VolumeImageSenderBase : IVolumeImageSender
  {
    private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

    public abstract void SendIt(CancellationToken cancellationToken, Action<ulong, ulong, double> progressCallback);

    protected VolumeImageSenderBase(VolumeImageSenderRequest request)
    {
      Request = request;
    }

    protected VolumeImageSenderRequest Request { get; private set; }

    [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#", Justification = "Why not?")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
    protected static IBitmap GetBlocksToSend(IVolumeImageMount mount, IBitmap blocksOnSlave, out IBitmap volumeAllocatedBlocks)
    {
      // Read outside the try blocks, so a failure here propagates to the caller instead of
      // triggering a fallback.
      volumeAllocatedBlocks = mount.GetAllocatedBlocks();
      IBitmap blocksToTransfer;

      try
      {
        try
        {
          blocksToTransfer = BitmapManipulationHelper.CalculateBlocksToTransfer(volumeAllocatedBlocks, blocksOnSlave);

          // Bits already on the slave plus bits to send must equal the allocated bits. With 100
          // allocated, 40 on the slave and 55 to send, 95 is not 100, so both bitmaps are saved
          // and the throw drops into the simplified calculation.
          if (blocksOnSlave.CountSetBits() + blocksToTransfer.CountSetBits() !=
              volumeAllocatedBlocks.CountSetBits())
          {
            BitmapManipulationHelper.SaveBitmaps(volumeAllocatedBlocks, blocksOnSlave);

            throw new InvalidOperationException("Failed to calculate blocks to transfer. We are so sorry.");
          }
        }
        catch (Exception ex)
        {
          _logger.ErrorException(ex, "Failed to calculate blocks to transfer precisely. Will try to use simplified calculation algorithm");

          blocksToTransfer = BitmapManipulationHelper.CalculateBlocksToTransferSimplified(volumeAllocatedBlocks, blocksOnSlave);
        }

        // Each set bit is logged as 8192 bytes, so 10 set bits log 81920. Any exception from here
        // or from the simplified calculation falls to the outer catch.
        _logger.Debug(
          "Previously transferred '{0}' bytes",
          blocksOnSlave.CountSetBits() * 8192UL
        );
        _logger.Debug(
          "Will transfer now '{0}' bytes",
          blocksToTransfer.CountSetBits() * 8192UL
        );
      }
      catch (Exception ex)
      {
        // Last fallback: the full allocated bitmap is returned, so every allocated block is sent
        // again.
        _logger.WarnException(ex, "Failed to get previously transferred blocks. Will send entire volume image");

        blocksToTransfer = volumeAllocatedBlocks;
      }

      return blocksToTransfer;
    }
  }
}
