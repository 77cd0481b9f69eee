/*
 * Verifies recovery-point volume images by reading their deduplicated data back and records broken
 * records in a report. For DVM-backed snapshots, an index reader yields groups of record ids with
 * their block offsets. The reader covers either the image's own index or its whole parent chain.
 * Each group goes to a metadata read, a raw record read or a decrypted record read on the dedupe
 * volume, and failures are mapped back to block offsets in a VolumeImageCheckReport. O3E-backed
 * snapshots are handed to their own read verification instead. A report can later drive
 * NullifyAbsentRecordsInVolumeImage, which zeroes the failed entries in the image's index, and
 * every group callback disposes the record and block buffers it receives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Win32Api;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Directory = System.IO.Directory;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary> Recovery point image checker. </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Verified.")]
    public class VolumeImageChecker : IVolumeImageChecker
    {
        /// <summary>
        /// Static logger shared by every instance; all diagnostics go through it, including dump
        /// failures that are swallowed.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Used only by DumpVolumeImagesChainIndex, to create the dump file.
        /// </summary>
        private readonly IWin32 _win32;
        /// <summary>
        /// Supplies the pooled data, metadata and raw-metadata buffers for each verified group, and
        /// is passed to every index reader to produce the record and block group buffers.
        /// </summary>
        private readonly IBufferService _bufferService;

        /// <summary> Constructor. </summary>
        public VolumeImageChecker(IWin32 win32, IBufferService bufferService)
        {
            // Neither dependency is checked for null here; a null value surfaces only when a
            // method that uses it runs.
            _win32 = win32;
            _bufferService = bufferService;
        }

        /// <summary> Check it. </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "You are not smart enough to understand this")]
        public VolumeImageCheckReport CheckVolumeImage(IVolumeImage volumeImage, ReadCheckTargets targets,
            CancellationToken cancellationToken, ReadCheckMode readCheckMode, Action<ulong> progressCallback = null,
            ReferenceCounter referenceCounter = null)
        {
            // Verifies one image and returns a report unless the check is cancelled or an
            // AggregateException escapes. Normal mode sets throwException, so the first broken
            // group raises RecoveryPointCheckException, and the catch below turns that into a
            // report holding the failures found so far. Other modes keep going and collect every
            // broken record. Example: with two bad groups, Normal mode reports only the first
            // group's failures, and other modes report both.
            bool throwException = readCheckMode == ReadCheckMode.Normal;
            var result = new VolumeImageCheckReport
            {
                AgentId = volumeImage.AgentId,
                VolumeImageDisplayName = volumeImage.DisplayName
            };
            try
            {
                _logger.Debug("Starting check of a volume image '{0}'", volumeImage.DisplayName);
                // The cast requires the image to also implement IVolumeImageInternal; one that
                // does not throws InvalidCastException, which is caught below and stored in
                // CheckException.
                var volumeImageInternal = (IVolumeImageInternal) volumeImage;
                var dvmSnapshot = volumeImageInternal.VolumeSnapshot as DvmBasedVolumeSnapshot;
                // Non-DVM snapshots are verified by their own engine and produce a report with no
                // failed records, since failed records are collected only on the DVM path.
                if (dvmSnapshot == null)
                {
                    CheckNotDvmShapshot(volumeImageInternal.VolumeSnapshot, targets, cancellationToken, progressCallback);
                    return result;
                }

                IFileVersionInternal fileVersion = dvmSnapshot.FileVersion;
                IDvmRepositoryInternal repository = fileVersion.Repository;
                var dedupeVolume = (IDedupeVolumeInternal) repository.Volume;
                // Only this image's own index is opened, not its parents, so an incremental image
                // is checked just for the entries in its own index.
                using (IFileVersionIndexReader fileVersionIndexReader = OpenSingleVolumeImageIndex(volumeImage))
                {
                    // Running total handed to progressCallback; it counts index entries, not
                    // bytes, and since at most one of the two passes below runs, no entry is
                    // counted twice.
                    ulong checkedEntries = 0;
                    // Metadata-only pass: when RawData is also requested this pass is skipped and
                    // only the record pass below runs.
                    if (targets.HasFlag(ReadCheckTargets.Metadata) && !targets.HasFlag(ReadCheckTargets.RawData))
                    {
                        _logger.Debug("Starting to read metadata for volume image '{0}'", volumeImage.DisplayName);
                        // The reference counter and report are handed to the reader as well as
                        // captured by the callback; each group arrives as parallel record-id and
                        // block-offset buffers plus the count of valid entries.
                        fileVersionIndexReader.ForGroupedIndexEntries(_bufferService,
                            (recordsBuffer, blocksBuffer, count) =>
                            {
                                VerifyByReadingMetadata(cancellationToken, blocksBuffer, count, recordsBuffer,
                                    dedupeVolume, result, throwException, referenceCounter);
                                // Example: groups of 4096, 4096 and 1000 entries report progress
                                // 4096, 8192 and 9192.
                                checkedEntries += count;
                                if (progressCallback != null) progressCallback(checkedEntries);
                            }, referenceCounter, result);
                    }

                    if (targets.HasFlag(ReadCheckTargets.RawData))
                    {
                        // A locked key means records cannot be decrypted, so they are read raw
                        // instead; an image with a blank key id counts as not locked and gets a
                        // null key.
                        bool isKeyLocked = IsKeyLocked(volumeImage, repository);
                        _logger.Debug(isKeyLocked
                            ? string.Format(CultureInfo.InvariantCulture,
                                "Starting to read raw records for volume image {0} which is encrypted with a locked key {1}.",
                                volumeImage.DisplayName, volumeImage.EncryptionKeyId)
                            : string.Format(CultureInfo.InvariantCulture,
                                "Starting to read records for volume image '{0}'", volumeImage.DisplayName));

                        // The key is loaded once for all groups and disposed after the last one;
                        // with a locked key none is loaded, and a null resource is allowed in a
                        // using statement. GetCryptoKey throws InvalidDataException if the id is
                        // set but the key is missing, which ends the check with CheckException
                        // set.
                        using (ICryptographicKey cryptoKey = isKeyLocked
                            ? null
                            : GetCryptoKey(volumeImage.EncryptionKeyId, repository))
                            fileVersionIndexReader.ForGroupedIndexEntries(_bufferService,
                                (recordsBuffer, blocksBuffer, count) =>
                                {
                                    if (isKeyLocked)
                                    {
                                        VerifyByReadingRawRecordsData(cancellationToken, blocksBuffer, count,
                                            recordsBuffer, dedupeVolume, result, throwException, referenceCounter);
                                    }
                                    else
                                    {
                                        VerifyByReadingRecordsData(cancellationToken, blocksBuffer, count, recordsBuffer,
                                            dedupeVolume, cryptoKey, result, throwException, referenceCounter);
                                    }

                                    checkedEntries += count;
                                    if (progressCallback != null)
                                        progressCallback(checkedEntries);
                                }, referenceCounter, result);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and propagated, never turned into a report.
                _logger.Debug("Check of a volume image '{0}' canceled", volumeImage.DisplayName);
                throw;
            }
            catch (AggregateException aggregateException)
            {
                _logger.DebugException(aggregateException, "While checking Volume Image {0}", volumeImage.DisplayName);
                // This throws OperationCanceledException only when every flattened inner exception
                // is a cancellation and the token really is cancelled; otherwise the original
                // AggregateException is rethrown.
                if (aggregateException.Flatten().InnerExceptions.All(e => e is OperationCanceledException))
                    cancellationToken.ThrowIfCancellationRequested();

                throw;
            }
            catch (RecoveryPointCheckException ex)
            {
                // Normal-mode stop on the first broken group: the failures already added to result
                // are returned as the report, with CheckException left unset.
                _logger.DebugException(ex, "Broken records have been found.");
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Check of a volume image '{0}' has failed", volumeImage.DisplayName);
                // Any other failure, such as an index, key or I/O error, is returned inside the
                // report rather than thrown, so callers must inspect CheckException as well as the
                // failed record list.
                result.CheckException = new WCFClientBase.ServerError(e);
            }

            return result;
        }

        /// <summary> Check it. </summary>
        public void CheckVolumeImagesChain(IVolumeImage volumeImage)
        {
            // Checks a whole chain only by reading the dedupe key of every record reachable from
            // the head image; the key bytes are discarded, so success means only that every key
            // read completed. Any failure is logged and rethrown, and non-DVM images throw
            // NotImplementedException.
            try
            {
                _logger.Debug("Starting check of a volume images chain with head '{0}'", volumeImage.DisplayName);
                var dvmSnapshot = ((IVolumeImageInternal) volumeImage).VolumeSnapshot as DvmBasedVolumeSnapshot;
                if (dvmSnapshot == null)
                {
                    throw new NotImplementedException("This functionality is for DVM-based repositories. Sorry.");
                }

                IFileVersionInternal fileVersion = dvmSnapshot.FileVersion;
                IDedupeVolume dedupeVolume = fileVersion.Repository.Volume;
                // Unlike CheckVolumeImage, this reader merges the image's index with those of all
                // its parent versions.
                using (IFileVersionIndexReader indexReader = OpenVolumeImageIndex(volumeImage))
                {
                    indexReader.ForGroupedIndexEntries(_bufferService, (recordsBuffer, blocksBuffer, count) =>
                    {
                        // The key buffer holds one key per slot of the group buffer, not per valid
                        // entry: a key size of 32 and a 1024-slot buffer give 32768 bytes even
                        // when count is smaller.
                        uint keySize = fileVersion.Repository.VolumeManager.KeySize;
                        using (var keysBuffer = new AdHocBuffer<byte>(new byte[keySize * recordsBuffer.Length]))
                        {
                            try
                            {
                                Task<IReadKeysResult> readKeysTask = dedupeVolume.StartReadKeys(recordsBuffer,
                                    keysBuffer, count);
                                // Waiting here means each callback finishes its key read before
                                // returning, and a failed read surfaces as AggregateException that
                                // propagates out of the chain check.
                                readKeysTask.Wait();
                                IReadKeysResult readKeysResult = readKeysTask.Result;
                                readKeysResult.Dispose();
                            }
                            finally
                            {
                                // The callback owns the group buffers and must dispose them even
                                // when the read fails.
                                recordsBuffer.Dispose();
                                blocksBuffer.Dispose();
                            }
                        }
                    }, null, null);
                }

                _logger.Debug("Successfully finished check of a volume images chain with head '{0}'",
                    volumeImage.DisplayName);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Check of a volume images chain with head '{0}' has failed",
                    volumeImage.DisplayName);
                throw;
            }
        }

        /// <summary> Replace all broken records by zero records. </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Will be disposed inside")]
        public void NullifyAbsentRecordsInVolumeImage(IVolumeImage volumeImage,
            VolumeImageCheckReport volumeImageCheckReport, CancellationToken cancellationToken)
        {
            // Zeroes the index entry of each failed record listed in a report from
            // CheckVolumeImage; entries that did not fail are untouched. An empty report still
            // opens and flushes the index. Only this image's own index is written, the same one
            // the check read, which is why the report's DataBlockOffset values address the right
            // entries.
            using (IFileVersionIndexWriter fileVersionIndexWriter = OpenSingleVolumeImageIndexForWrite(volumeImage))
            {
                foreach (FailedDvmRecordReport failedDvmRecordReport in volumeImageCheckReport.FailedDvmRecordReports)
                {
                    // Each call writes a single zero entry at the offset captured by
                    // RegisterCheckResult; a record reported twice is simply written twice with
                    // the same zero.
                    fileVersionIndexWriter.StartWriteIndexEntries(failedDvmRecordReport.DataBlockOffset, 1,
                        new AdHocBuffer<ulong>(new ulong[1]));
                }

                // Flushes once after all writes, before the writer is disposed at the end of the
                // using block.
                fileVersionIndexWriter.Flush();
            }
        }

        /// <summary> Dump it. </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Dump failure should not break entire job")]
        public void DumpVolumeImagesChainIndex(IVolumeImage volumeImage, string fileNameSuffix)
        {
            // Writes the merged chain index to a file under the temp directory, with one 8-byte
            // record id per block, as a debugging dump. All failures are logged and swallowed, so
            // a dump never fails the caller.
            try
            {
                // The layout is <temp>/VolumeImageChecker/<AgentId>/; the cast accepts only the
                // concrete VolumeImage type, and anything else fails and is logged.
                string destinationDir = Path.Combine(Path.Combine(Path.GetTempPath(), "VolumeImageChecker"),
                    ((VolumeImage) volumeImage).AgentId.ToString());
                if (!Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                var fileNameBuilder = new StringBuilder(volumeImage.VolumeName.ToString());
                // Characters invalid in file names or paths are replaced by '-', so a volume name
                // containing ':' or '\' still yields a usable file name.
                fileNameBuilder = Path.GetInvalidFileNameChars()
                    .Aggregate(fileNameBuilder, (current, ch) => current.Replace(ch, '-'));
                fileNameBuilder = Path.GetInvalidPathChars()
                    .Aggregate(fileNameBuilder, (current, ch) => current.Replace(ch, '-'));
                DateTime createdTimestamp = volumeImage.UtcCreatedTimestamp;
                // Timestamp parts are written without zero padding, so minute 5 appears as 5
                // rather than 05; the UTC creation time and the caller's suffix distinguish dumps
                // of different images and runs.
                string fileName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}.{2}.{3}.{4}.{5}.{6}-{7}.bin",
                    fileNameBuilder, createdTimestamp.Year, createdTimestamp.Month, createdTimestamp.Day,
                    createdTimestamp.Hour, createdTimestamp.Minute, createdTimestamp.Second, fileNameSuffix);
                // From here the variable holds the full file path, not a directory.
                destinationDir = Path.Combine(destinationDir, fileName);

                _logger.Debug("Starting dumping indexes of a volume images chain with head '{0}' to file '{1}'",
                    volumeImage.DisplayName, destinationDir);
                using (IFileVersionIndexReader indexReader = OpenVolumeImageIndex(volumeImage))
                {
                    const ulong sizeOfUlong = 8;
                    // The file is presized to 8 bytes per entry, using the count from the same
                    // chain reader that enumerates the entries.
                    ulong recordsFileSize = indexReader.CountEntries()*sizeOfUlong;
                    using (INativeIOWriter writer = _win32.CreateFileForWrite(destinationDir, false))
                    {
                        writer.SetFileSize(recordsFileSize);
                        indexReader.ForGroupedIndexEntries(_bufferService, (recordsBuffer, blocksBuffer, count) =>
                        {
                            try
                            {
                                // Only the first count slots of each group buffer are valid.
                                for (int i = 0; i < (long) count; i++)
                                {
                                    // ReSharper disable once AccessToDisposedClosure
                                    // the tasks are completed inside the current action
                                    ulong itemAddr = blocksBuffer.Block[i] * sizeOfUlong;
                                    // Each record id is stored at its block index times 8, so
                                    // block 3 lands in bytes 24 to 31; BitConverter uses the host
                                    // byte order, so on a little-endian host id 0x0102 is written
                                    // as 02 01 00 00 00 00 00 00.
                                    byte[] recordBytes = BitConverter.GetBytes(recordsBuffer.Block[i]);
                                    using (var buffer = new AdHocBuffer<byte>(recordBytes))
                                    {
                                        // Each 8-byte write is awaited before the next one, so the
                                        // callback returns only after all of its writes are done.
                                        writer.StartWrite(buffer, 0, itemAddr, (ulong) buffer.Length, null).Wait();
                                    }
                                }
                            }
                            finally
                            {
                                // Same ownership rule as in the other callbacks: the group buffers
                                // are released here on every path.
                                recordsBuffer.Dispose();
                                blocksBuffer.Dispose();
                            }
                        }, null, null);

                        _logger.Debug("Successfully finished dumping a volume images chain with head '{0}'",
                            volumeImage.DisplayName);
                    }
                }
            }
            catch (Exception e)
            {
                // Swallowed after logging; a partially written dump file may remain on disk.
                _logger.ErrorException(e, "Dumping of a volume images chain with head '{0}' has failed",
                    volumeImage.DisplayName);
            }
        }

        /// <summary>
        /// Opens a reader over an image together with all of its ancestors. The walk collects the
        /// index file id of every version that has a parent, starting with the image itself, and
        /// stops at the root, whose id is passed separately. For a chain A &lt;- B &lt;- C opened
        /// at C, the list is [C, B] and the root is A. A base image opens just its own index, and
        /// the image's maximum total capacity is passed to the chain reader.
        /// </summary>
        private static IFileVersionIndexReader OpenVolumeImageIndex(IVolumeImage volumeImage)
        {
            DvmBasedVolumeSnapshot dvmSnapshot = ((IVolumeImageInternal) volumeImage).VolumeSnapshot as
                DvmBasedVolumeSnapshot;
            if (dvmSnapshot == null)
            {
                throw new NotImplementedException("This functionality is for DVM-based repositories. Sorry.");
            }

            IFileVersionInternal fileVersionInternal = dvmSnapshot.FileVersion;
            IFileVersionIndexManager indexManager = fileVersionInternal.Repository.FileVersionIndexManager;
            var parentVersions = new List<ulong>();
            IFileVersionInternal chainHead = fileVersionInternal;
            // Each parent is cast to IFileVersionInternal; a parent of any other type throws
            // InvalidCastException.
            while (((IFileVersion) chainHead).ParentVersion != null)
            {
                parentVersions.Add(chainHead.Specification.IndexRpfsFileId);
                chainHead = (IFileVersionInternal) ((IFileVersion) chainHead).ParentVersion;
            }

            IFileVersionIndexReader indexReader = volumeImage.IsBaseImage
                ? indexManager.OpenIndexForRead(fileVersionInternal.Specification.IndexRpfsFileId)
                : indexManager.OpenIndexChainForRead(parentVersions,
                    chainHead.Specification.IndexRpfsFileId, fileVersionInternal.GetMaxTotalCapacity());
            return indexReader;
        }

        /// <summary>
        /// Opens only this image's own index, with no parent merging; CheckVolumeImage uses it, so
        /// the offsets in its reports are positions in this index.
        /// </summary>
        private static IFileVersionIndexReader OpenSingleVolumeImageIndex(IVolumeImage volumeImage)
        {
            DvmBasedVolumeSnapshot dvmSnapshot = ((IVolumeImageInternal) volumeImage).VolumeSnapshot as
                DvmBasedVolumeSnapshot;
            if (dvmSnapshot == null)
            {
                throw new NotImplementedException("This functionality is for DVM-based repositories. Sorry.");
            }

            IFileVersionInternal fileVersionInternal = dvmSnapshot.FileVersion;
            IFileVersionIndexManager indexManager = fileVersionInternal.Repository.FileVersionIndexManager;
            IFileVersionIndexReader indexReader = indexManager.OpenIndexForRead(
                fileVersionInternal.Specification.IndexRpfsFileId);
            return indexReader;
        }

        /// <summary>
        /// Opens for writing the same index file that OpenSingleVolumeImageIndex reads, so report
        /// offsets address the same entries; append is passed as true.
        /// </summary>
        private static IFileVersionIndexWriter OpenSingleVolumeImageIndexForWrite(IVolumeImage volumeImage)
        {
            DvmBasedVolumeSnapshot dvmSnapshot = ((IVolumeImageInternal) volumeImage).VolumeSnapshot as
                DvmBasedVolumeSnapshot;
            if (dvmSnapshot == null)
            {
                throw new NotImplementedException("This functionality is for DVM-based repositories. Sorry.");
            }

            IFileVersionInternal fileVersionInternal = dvmSnapshot.FileVersion;
            IFileVersionIndexManager indexManager = fileVersionInternal.Repository.FileVersionIndexManager;
            IFileVersionIndexWriter indexWriter = indexManager.OpenIndexForWrite(
                fileVersionInternal.Specification.IndexRpfsFileId, append: true);
            return indexWriter;
        }


        /// <summary>
        /// Reads and decrypts one group of records through the dedupe volume; key is null for
        /// unencrypted images. A pooled data buffer is taken for each call. Failures the volume
        /// reports as DedupeVolumeOperationException become report entries, and any other inner
        /// failure is rethrown unwrapped.
        /// </summary>
        private void VerifyByReadingRecordsData(CancellationToken cancellationToken, IBuffer<ulong> blocksBuffer,
            uint count, IBuffer<ulong> recordsBuffer, IDedupeVolumeInternal dedupeVolume,
            ICryptographicKey key, VolumeImageCheckReport result, bool throwException,
            ReferenceCounter referenceCounter = null)
        {
            using (IBuffer<byte> buffer = _bufferService.GetRecordDataBuffer())
            {
                try
                {
                    // Checked once per group before reading, so cancellation takes effect between
                    // groups.
                    cancellationToken.ThrowIfCancellationRequested();
                    // In Normal mode, a group that arrives after failures have already been
                    // recorded stops the check without being read; other modes never take this
                    // branch.
                    if (result.FailedDvmRecordReports.Any() && throwException)
                    {
                        throw new RecoveryPointCheckException(RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound);
                    }

                    // A null task is accepted and treated as nothing to wait for.
                    Task<IReadRecordsResult> readRecordsTask = dedupeVolume.StartReadRecords(buffer, recordsBuffer,
                        8192, count, key);
                    try
                    {
                        if (readRecordsTask != null)
                        {
                            // The result is disposed straight away; the decoded data is not
                            // inspected, only whether the read succeeded.
                            readRecordsTask.Wait();
                            readRecordsTask.Result.Dispose();
                        }
                    }
                    catch (AggregateException aggregateException)
                    {
                        var dedupeVolumeOperationException =
                            aggregateException.Flatten().InnerException as DedupeVolumeOperationException;
                        // Only the first flattened inner exception is examined. If it is not a
                        // DedupeVolumeOperationException it is thrown on its own, so an inner
                        // OperationCanceledException reaches the cancellation handler in
                        // CheckVolumeImage instead of being recorded.
                        if (dedupeVolumeOperationException == null) throw aggregateException.Flatten().InnerException;
                        if (dedupeVolumeOperationException != null)
                        {
                            // Failed records are recorded before deciding whether to stop, so the
                            // Normal-mode report still lists them.
                            RegisterCheckResult(dedupeVolumeOperationException, referenceCounter, blocksBuffer,
                                recordsBuffer, result);
                            if (throwException)
                            {
                                throw new RecoveryPointCheckException(
                                    SafeFormatter.Format(RecoveryPointsLocalization.Culture,
                                        RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound, string.Empty,
                                        result.VolumeImageDisplayName));
                            }
                        }
                    }
                }
                finally
                {
                    // The callback takes ownership of the group buffers from the index reader, so
                    // they are released here on every path, including the early throws above.
                    recordsBuffer.Dispose();
                    blocksBuffer.Dispose();
                }
            }
        }

        /// <summary>
        /// Same flow as VerifyByReadingRecordsData, but for images whose key is locked: records are
        /// read as stored, without a key, together with their raw metadata, so they can be checked
        /// for readability even though their content cannot be decrypted.
        /// </summary>
        private void VerifyByReadingRawRecordsData(CancellationToken cancellationToken, IBuffer<ulong> blocksBuffer,
            uint count, IBuffer<ulong> recordsBuffer, IDedupeVolumeInternal dedupeVolume,
            VolumeImageCheckReport result, bool throwException, ReferenceCounter referenceCounter = null)
        {
            // Both pooled buffers are returned on exit; the metadata buffer is filled by the read
            // but not examined here.
            using (IBuffer<byte> recordDataBuffer = _bufferService.GetRecordDataBuffer())
            using (IBuffer<RecordMetadata> recordRawMetadataBuffer = _bufferService.GetRecordMetadataBuffer())
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (result.FailedDvmRecordReports.Any() && throwException)
                    {
                        throw new RecoveryPointCheckException(RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound);
                    }

                    Task<IReadRawRecordsResult> readRecordsTask = dedupeVolume.StartReadRawRecords(recordDataBuffer,
                        recordsBuffer, recordRawMetadataBuffer, 8192, count);
                    try
                    {
                        if (readRecordsTask != null)
                        {
                            readRecordsTask.Wait();
                            readRecordsTask.Result.Dispose();
                        }
                    }
                    catch (AggregateException aggregateException)
                    {
                        var dedupeVolumeOperationException =
                            aggregateException.Flatten().InnerException as DedupeVolumeOperationException;
                        if (dedupeVolumeOperationException == null) throw aggregateException.Flatten().InnerException;
                        if (dedupeVolumeOperationException != null)
                        {
                            RegisterCheckResult(dedupeVolumeOperationException, referenceCounter, blocksBuffer,
                                recordsBuffer, result);
                            if (throwException)
                            {
                                throw new RecoveryPointCheckException(
                                    SafeFormatter.Format(RecoveryPointsLocalization.Culture,
                                        RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound, string.Empty,
                                        result.VolumeImageDisplayName));
                            }
                        }
                    }
                }
                finally
                {
                    recordsBuffer.Dispose();
                    blocksBuffer.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads only the metadata of the group, synchronously, so failures arrive as
        /// DedupeVolumeOperationException directly rather than wrapped in AggregateException.
        /// References are registered only for groups whose metadata read succeeded; a failed group
        /// has its records marked invalid instead.
        /// </summary>
        private void VerifyByReadingMetadata(CancellationToken cancellationToken, IBuffer<ulong> blocksBuffer,
            uint count, IBuffer<ulong> recordsBuffer, IDedupeVolumeInternal dedupeVolume,
            VolumeImageCheckReport result, bool throwException, ReferenceCounter referenceCounter = null)
        {
            using (IBuffer<RecordRawMetadata> metadataBuffer =
                _bufferService.GetRecordRawMetadataBuffer(typeof (VolumeImageChecker)))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (result.FailedDvmRecordReports.Any() && throwException)
                    {
                        throw new RecoveryPointCheckException(RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound);
                    }

                    try
                    {
                        dedupeVolume.ReadMetadata(recordsBuffer, metadataBuffer, count);
                        // With a reference counter, the group's record ids are registered together
                        // with the metadata just read.
                        if (referenceCounter != null) referenceCounter.RegisterReferencesWithCheck(recordsBuffer, count, metadataBuffer);
                    }
                    catch (DedupeVolumeOperationException dedupeVolumeOperationException)
                    {
                        RegisterCheckResult(dedupeVolumeOperationException, referenceCounter, blocksBuffer,
                            recordsBuffer, result);
                        if (throwException)
                        {
                            throw new RecoveryPointCheckException(
                                SafeFormatter.Format(RecoveryPointsLocalization.Culture,
                                    RecoveryPointsLocalization.BrokenDvmRecordsHaveBeenFound, string.Empty,
                                    result.VolumeImageDisplayName));
                        }
                    }
                }
                finally
                {
                    recordsBuffer.Dispose();
                    blocksBuffer.Dispose();
                }
            }
        }

        /// <summary>
        /// Converts each failed record id reported by the volume into a report entry with its error
        /// code and index position. The position is found by locating the id in the group's record
        /// buffer and taking the block offset in the same slot. The first match wins, so with
        /// records [10, 20, 10] at blocks [100, 101, 102], a failure of 10 is reported at offset
        /// 100 only. The failed id must be present in the group.
        /// </summary>
        private static void RegisterCheckResult(
            DedupeVolumeOperationException dedupeVolumeOperationException, ReferenceCounter referenceCounter,
            IBuffer<ulong> blocksBuffer, IBuffer<ulong> recordsBuffer, VolumeImageCheckReport result)
        {
            foreach (var pair in dedupeVolumeOperationException.FailedRecordResultCodes)
            {
                ulong indexOffset = blocksBuffer.Block[Array.IndexOf(recordsBuffer.Block, pair.Key)];

                var failedCheckUlong = new FailedDvmRecordReport
                {
                    RecordId = pair.Key,
                    ErrorCode = pair.Value,
                    DataBlockOffset = indexOffset
                };
                result.FailedDvmRecordReports.Add(failedCheckUlong);

                // With a reference counter, each failed record is also marked invalid in it.
                if (referenceCounter != null)
                {
                    referenceCounter.SetInvalid(failedCheckUlong.RecordId);
                }
            }
        }

        /// <summary>
        /// Handles both O3E snapshot kinds the same way. A RawData request runs the snapshot's own
        /// read verification, blocks until it ends and forwards only the current position to
        /// progressCallback. A Metadata request is only logged as ignored. Any other snapshot type
        /// gets no check, and no failed records are added to the report on this path.
        /// </summary>
        private static void CheckNotDvmShapshot(IImplementationDependentVolumeSnapshot volumeSnapshot,
            ReadCheckTargets targets, CancellationToken cancellationToken, Action<ulong> progressCallback = null)
        {
            var volumeSnapshotO3E = volumeSnapshot as O3EBasedVolumeSnapshot;
            if (volumeSnapshotO3E != null)
            {
                if (targets.HasFlag(ReadCheckTargets.RawData))
                {
                    Task readTask = volumeSnapshotO3E.O3ESnapshot.StartDataReadVerification(cancellationToken,
                        (curr, total) => { if (progressCallback != null) progressCallback(curr); });
                    // Waiting with the token throws OperationCanceledException on cancellation,
                    // which CheckVolumeImage propagates; a failed verification surfaces as
                    // AggregateException.
                    readTask.Wait(cancellationToken);
                }

                if (targets.HasFlag(ReadCheckTargets.Metadata))
                {
                    _logger.Warn("Metadata checking is applied for DVM-based repositories only. Ignored.");
                }
            }

            // The Phantom snapshot type is tested separately from the one above, with the same
            // handling.
            var volumeSnapshotO3EPhantom = volumeSnapshot as ImplementationDependent.O3E.Phantom.O3EBasedVolumeSnapshot;
            if (volumeSnapshotO3EPhantom != null)
            {
                if (targets.HasFlag(ReadCheckTargets.RawData))
                {
                    Task readTask = volumeSnapshotO3EPhantom.O3ESnapshot.StartDataReadVerification(cancellationToken,
                        (curr, total) => { if (progressCallback != null) progressCallback(curr); });
                    readTask.Wait(cancellationToken);
                }

                if (targets.HasFlag(ReadCheckTargets.Metadata))
                {
                    _logger.Warn("Metadata checking is applied for DVM-based repositories only. Ignored.");
                }
            }
        }


        /// <summary>
        /// An image with a blank key id, or one whose key the key service does not know, is treated
        /// as not locked, so it takes the decrypted read path with whatever GetCryptoKey returns.
        /// </summary>
        private static bool IsKeyLocked(IVolumeImage volumeimage, IDvmRepositoryInternal repositoryInternal)
        {
            if (!string.IsNullOrWhiteSpace(volumeimage.EncryptionKeyId))
            {
                EncryptionKeyInfo keyInfo;
                if (repositoryInternal.KeyService.TryGetKeyInfo(volumeimage.EncryptionKeyId, out keyInfo))
                {
                    return keyInfo.IsLocked;
                }
            }

            return false;
        }

        /// <summary>
        /// A blank id yields null, so records are read without a key; a set id whose key cannot be
        /// loaded throws InvalidDataException. The returned key is disposable and owned by the
        /// caller.
        /// </summary>
        private static ICryptographicKey GetCryptoKey(string encryptionKeyId, IDvmRepositoryInternal repositoryInternal)
        {
            if (!string.IsNullOrWhiteSpace(encryptionKeyId))
            {
                EncryptionKeyPrivate keyPrivate = repositoryInternal.KeyService.LoadKey(encryptionKeyId);
                if (keyPrivate == null)
                {
                    throw new InvalidDataException(RepositoriesLocalization.EncryptionKeyDoesNotExist);
                }

                return Dvm.CreateKey(keyPrivate.KeyData);
            }

            return null;
        }
    }
}
