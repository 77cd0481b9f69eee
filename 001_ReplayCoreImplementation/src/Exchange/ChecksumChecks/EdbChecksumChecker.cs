/*
 * Consumes blocks of database pages from a shared blocking collection on a background task and
 * verifies each block's checksums through the physical checks runner. For each block with invalid
 * checksums, it logs one message per failing page, gathers the failures into a single collection
 * and raises ChecksumCheckFailed once for that block. It then reports the block's page count to
 * the progress callback. Every consumed block is disposed, whether processing succeeded or threw.
 * On any exception the collection is marked complete for adding, and the exception surfaces
 * through the returned task.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks
{
	public class EdbChecksumChecker : IEdbChecksumChecker
	{
		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		/// <summary>
		/// Raised on the consumer task's thread at most once per block, carrying every failure
		/// found in that block.
		/// </summary>
		public event EventHandler<ChecksumCheckEventArgs> ChecksumCheckFailed;

		public Task StartChecksumChecking(BlockingCollection<EdbPagesBlock> edbPageBlockCollection,
		                                  CancellationToken cancellationToken, Action<uint> progressCallback)
		{
			return StartChecksumCheckingInternal(edbPageBlockCollection, cancellationToken, progressCallback);
		}

		private Task StartChecksumCheckingInternal(BlockingCollection<EdbPagesBlock> edbPageBlockCollection,
		                                           CancellationToken cancellationToken, Action<uint> progressCallback)
		{
			// GetConsumingEnumerable blocks until a block is available. It ends only after the
			// collection is completed and drained, or throws OperationCanceledException once the
			// token is cancelled.
			return Task.Factory.StartNew(() =>
			{
				foreach (var edbPageBlock in edbPageBlockCollection.GetConsumingEnumerable(cancellationToken))
				{
					try
					{
						if (cancellationToken.IsCancellationRequested)
						{
							_logger.Debug("Checking has been canceled");
						}

						// Cancellation observed between blocks ends the loop here, and the catch
						// below still completes the collection before rethrowing.
						cancellationToken.ThrowIfCancellationRequested();

						// The page size, raw buffer and page numbers of one block go to the runner
						// together, and the result groups invalid checksums by check option.
						var checksumCheckResult = JetEngine.Checks.PhysicalChecksRunner.VerifyEdbChecksums((int) edbPageBlock.PageSize,
						                                                                                   edbPageBlock.PagesData.Block,
						                                                                                   edbPageBlock.PagesNumbers,
						                                                                                   cancellationToken);

						var checkOptions = global::MailboxRestore.Contracts.Checks.Physical.CheckOptions.Checksum;

						// Only the Checksum entry of the result is inspected, so failures recorded
						// under other options are not reported here.
						if (checksumCheckResult.InvalidChecksums[checkOptions].Any())
						{
							var verificationFailedResultCollection = new PageVerificationFailedResultCollection();

							foreach (var exchangeChecksum in checksumCheckResult.InvalidChecksums[checkOptions])
							{
								string message;
								// Page numbers 0 and 1 are treated as header pages, so their
								// message omits the ECC values that data-page messages include.
								if (exchangeChecksum.PageNumber == 0 || exchangeChecksum.PageNumber == 1)
								{
									message =
										string.Format(
										              CultureInfo.InvariantCulture,
										              "Checksum verification failed for header page '{0}' Exchange '{1}':\nExpected CRC checksum '{2}', actual CRC checksum '{3}'",
										              GetPageFormat(exchangeChecksum, edbPageBlock.EdbVersion),
										              edbPageBlock.EdbVersion,
										              exchangeChecksum.ExpectedChecksumCode,
										              exchangeChecksum.CalculatedChecksumCode);
								}
								else
								{
									message =
										string.Format(
										              CultureInfo.InvariantCulture,
										              "Checksum verification failed for data page '{0}' Exchange '{1}':\nExpected CRC checksum '{2}', actual CRC checksum '{3}'\nExpected ECC checksum '{4}', actual ECC checksum '{5}'",
										              GetPageFormat(exchangeChecksum, edbPageBlock.EdbVersion),
										              edbPageBlock.EdbVersion,
										              exchangeChecksum.ExpectedChecksumCode,
										              exchangeChecksum.CalculatedChecksumCode,
										              exchangeChecksum.ExpectedErrorCorrectingCode,
										              exchangeChecksum.CalculatedErrorCorrectingCode);
								}

								_logger.Debug(message);

								// The result stores the adjusted label from GetPageFormat rather
								// than the raw page number, and carries only the CRC values, not
								// the ECC ones.
								var verificationFailedResult = new PageVerificationFailedResult
								{
									ExchangeServerVersion = edbPageBlock.EdbVersion,
									PageNumber = GetPageFormat(exchangeChecksum, edbPageBlock.EdbVersion),
									ActualChecksum = exchangeChecksum.CalculatedChecksumCode.ToString(CultureInfo.InvariantCulture),
									ExpectedChecksum = exchangeChecksum.ExpectedChecksumCode.ToString(CultureInfo.InvariantCulture)
								};

								verificationFailedResultCollection.Add(verificationFailedResult);
							}

							if (ChecksumCheckFailed != null)
							{
								var checksumCheckEventArgs = new ChecksumCheckEventArgs(verificationFailedResultCollection);
								ChecksumCheckFailed(this, checksumCheckEventArgs);
							}
						}

						// Progress is counted in pages, not blocks, and is reported only for
						// blocks that were processed without an exception.
						if (progressCallback != null)
						{
							progressCallback(edbPageBlock.PagesCount);
						}
					}
					catch (Exception)
					{
						//if for some reason iteration thread wasn't able to process all the pages we need to unblock additional execution threads
						edbPageBlockCollection.CompleteAdding();
						throw;
					}
					finally
					{
						// Releases the block's page buffer for every consumed block, including
						// blocks whose processing failed.
						if (edbPageBlock != null)
						{
							edbPageBlock.Dispose();
						}
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// Builds the page label by subtracting one from the engine's page number. For Exchange
		/// 2007, page 5 becomes "4"; for Exchange 2010 to 2016 the segment is appended, so page 5
		/// in segment 2 gives "4 (2)". Any other version throws InvalidOperationException with a
		/// localized message.
		/// </summary>
		private static string GetPageFormat(global::MailboxRestore.Contracts.Checks.Physical.ExchangeChecksum exchangeChecksum, ExchangeServerVersion edbVersion)
		{
			switch (edbVersion)
			{
				case ExchangeServerVersion.Exchange2007:
					return string.Format(CultureInfo.InvariantCulture, "{0}", ((int) exchangeChecksum.PageNumber - 1));
				case ExchangeServerVersion.Exchange2010:
				case ExchangeServerVersion.Exchange2013:
				case ExchangeServerVersion.Exchange2016:
					return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", ((int) exchangeChecksum.PageNumber - 1), exchangeChecksum.SegmentNumber);
				default:
					throw new InvalidOperationException(SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.ExchangeVersionIsNotSupported, edbVersion));
			}
		}
	}
}
