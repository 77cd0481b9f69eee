/*
 * Serves a volume transfer by reading sectors from the ESX volume directly instead of from a
 * network connection. Calls must come in order: Initialize opens the reader and caches its
 * capacity, SendRequest stores the block range, and ReadResponsePreamble turns it into a sector
 * range. ReadData or ReadDataExactly then fill the buffer from that range. Disposal closes the
 * reader.
 */
using System;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer;
using Replay.Core.Implementation.VSphere.DiskVolumes;

namespace Replay.Core.Implementation.VSphere.Transfer
{


   public class EsxVolumeTransferDataConnection : IVolumeTransferDataConnection
   {
      private readonly IEsxVirtualMachineAgentClientInternal _esxVirtualMachineAgentClient;
      private readonly VolumeName _volumeName;
      private readonly System.Threading.CancellationToken _cancellationToken;
      private bool _disposed;
      private TransferDataIORequest _ioRequest;
      private IEsxVolumeReaderWriter _volumeReaderWriter;
      private ulong _totalSectorCapacity;
      private ulong _sectorOffset;
      private ulong _sectorsToRead;

      public EsxVolumeTransferDataConnection(VolumeTransferJobRequest request, System.Threading.CancellationToken cancellationToken)
      {
         var agentClient = request.TransferParameters.Agent.GetAgentClient();
         // The as cast leaves the field null when the agent client is not ESX-backed, and
         // Initialize relies on it.
         _esxVirtualMachineAgentClient = agentClient as IEsxVirtualMachineAgentClientInternal;
         _volumeName = request.VolumeName;
         _cancellationToken = cancellationToken;
      }

      ~EsxVolumeTransferDataConnection()
      {
         Dispose(false);
      }

      public void Initialize()
      {
         // The sector capacity is cached once and used by ReadResponsePreamble to clamp every
         // request.
         _volumeReaderWriter = _esxVirtualMachineAgentClient.CreateVolumeReaderWriter(_volumeName, _cancellationToken, true);
         _totalSectorCapacity = _volumeReaderWriter.TotalSectorCapacity;
      }

      public void SendRequest(TransferDataIORequest ioRequest)
      {
         ThrowIfDisposed();

         _ioRequest = ioRequest;
      }

      const uint SectorSize = 512;

      const uint BlockSize = 8192;

      public void ReadResponsePreamble(out bool successFlag, out uint length)
      {
         ThrowIfDisposed();

         successFlag = true;
         // Converts 8192-byte blocks to 512-byte sectors, e.g. BlockOffset 10 and BlockLength 4
         // give sector 160 and 64 sectors.
         _sectorOffset = _ioRequest.BlockOffset * BlockSize / SectorSize;
         _sectorsToRead = _ioRequest.BlockLength * BlockSize / (ulong)SectorSize;

         if ((_sectorOffset + _sectorsToRead) > _totalSectorCapacity)
         {
            // Trims a range that runs past the end, e.g. with capacity 200 the 64 sectors from 160
            // become 40, so length is 20480 bytes.
            _sectorsToRead = _totalSectorCapacity - _sectorOffset;
         }

         length = (uint)(_sectorsToRead * SectorSize);
      }

      public int ReadData(byte[] buffer, int offsetIntoBuffer, int maxBytesToRead)
      {
         FillBufferFromVirtualDisk(buffer, offsetIntoBuffer, maxBytesToRead);

         // Reports the full requested count as read, since FillBufferFromVirtualDisk reads it all
         // or throws.
         return maxBytesToRead;
      }

      public void ReadDataExactly(byte[] buffer, int offsetIntoBuffer, int totalBytesToRead)
      {
         FillBufferFromVirtualDisk(buffer, offsetIntoBuffer, totalBytesToRead);
      }

      private void FillBufferFromVirtualDisk(byte[] buffer, int offsetIntoBuffer, int bytesToRead)
      {
         ThrowIfDisposed();

         if (buffer == null || buffer.Length <= offsetIntoBuffer)
         {
            return;
         }

         // The read size must equal the length reported by the last preamble; partial reads are
         // rejected.
         if (bytesToRead != (int)(_sectorsToRead * SectorSize))
         {
            throw new NotImplementedException("Unexpected bytes to read!");
         }

         using (var dataBuffer = new AdHocBuffer<byte>(buffer, (uint)offsetIntoBuffer, (uint)buffer.Length))
         {
            _volumeReaderWriter.Read(_sectorOffset, _sectorsToRead, dataBuffer);
         }
      }

      public T ReadResponseObject<T>(int length)
      {
         ThrowIfDisposed();

         // No response objects exist for this connection, so the default value is returned.
         return default(T);
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
         if (!_disposed)
         {
            // The flag makes repeated Dispose calls, or the finalizer after Dispose, release the
            // reader only once.
            _disposed = true;

            if (_volumeReaderWriter != null)
            {
               _volumeReaderWriter.Dispose();
               _volumeReaderWriter = null;
            }
         }
      }

      private void ThrowIfDisposed()
      {
         if (_disposed)
         {
            throw new ObjectDisposedException("EsxVolumeTransferDataConnection");
         }
      }
   }
}
