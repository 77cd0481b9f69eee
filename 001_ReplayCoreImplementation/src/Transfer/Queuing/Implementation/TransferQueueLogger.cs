/*
 * Writes transfer-queue events to the log, each as a message naming the queue entry's id followed
 * by a list of the entry's properties. Every public event method hands a fixed message, a level
 * and a chosen set of property names to LogEntryAction. LogEntryAction swaps the transfer
 * placeholder for a numbered format and builds the property list through GenerateEntryDetailInfo.
 * Property values come from a name-to-selector map built once in the static constructor from
 * EntryPropertiesNames.All. At debug level every property is written, whatever set the caller
 * chose.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Replay.Logging;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Transfer;

#endregion

namespace Replay.Core.Implementation.Transfer.Queuing.Implementation
{
    public static class TransferQueueLogger
    {
        #region Static Fields

        /// <summary>
        /// Obtained under the TransferQueueService type rather than this class, so these lines
        /// carry that service's logger name.
        /// </summary>
        private static readonly ILogger _logger;

        /// <summary>
        /// Maps each display name from EntryPropertiesNames to a function that reads that value
        /// from an entry; GenerateEntryDetailInfo looks names up here and throws on a name that is
        /// not a key.
        /// </summary>
        private static readonly Dictionary<string, Func<TransferQueueEntry, object>> EntryPropertiesSelectors;

        #endregion

        #region Constructors

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Constructor is required for suppress CA1502 in source")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Really it is simple declarative code")]
        static TransferQueueLogger()
        {
            // Zip pairs names and selectors by position, so the selector array must keep the same
            // order as EntryPropertiesNames.All. If the counts differ, Zip drops the extra items
            // without error, and ToDictionary throws on a repeated name. Casting each value to
            // object lets all nine lambdas share one delegate type. The last selector yields null
            // when no job is attached, which the detail text shows as <null>.
            EntryPropertiesSelectors = EntryPropertiesNames.All
                .Zip(
                    new Func<TransferQueueEntry, object>[]
                    {
                        (e => (object)e.Request.AgentId), (e => e.Request.VolumeNames), (e => (object)e.Request.IsBaseImage), (e => (object)e.Request.IsForced),
                        (e => (object)e.Request.LogTruncationTargets), (e => (object)e.Request.RetryNumber), (e => (object)e.Request.Priority), (e => (object)e.Status),
                        (e => e.TransferJob == null ? null : (object)((IBackgroundJob)e.TransferJob).Id)
                    },
                    (name, selector) => new { name, selector })
                .ToDictionary(i => i.name, i => i.selector);

            _logger = LoggerFactory.Instance.GetLogger(typeof(TransferQueueService));
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The listed names are added after the agent id and volume names, which are always
        /// written; at debug level they make no difference, since every property is written then.
        /// </summary>
        public static void TransferWasAdded(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Info,
                "<Transfer> was added to queue.",
                entry,
                EntryPropertiesNames.IsForced,
                EntryPropertiesNames.IsBaseImage,
                EntryPropertiesNames.LogTruncationTargets,
                EntryPropertiesNames.Priority);
        }

        public static void TransferWasDeactivated(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Info, "<Transfer> was deactivated.", entry, EntryPropertiesNames.Priority);
        }

        public static void TransferWasActivated(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Info,
                "<Transfer> was activated and promoted.",
                entry,
                EntryPropertiesNames.IsForced,
                EntryPropertiesNames.LogTruncationTargets,
                EntryPropertiesNames.IsBaseImage,
                EntryPropertiesNames.Priority);
        }

        /// <summary>
        /// Logs the retry number under the Retry Count label together with the priority.
        /// </summary>
        public static void RetryTransfer(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Info,
                "<Transfer> was added to queue for retry.",
                entry,
                EntryPropertiesNames.Priority,
                EntryPropertiesNames.RetryCount);
        }

        public static void RelevantTransferExist(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Warn,
                "Relevant <transfer> for request exists.",
                entry,
                EntryPropertiesNames.Status,
                EntryPropertiesNames.IsForced,
                EntryPropertiesNames.LogTruncationTargets,
                EntryPropertiesNames.IsBaseImage,
                EntryPropertiesNames.Priority);
        }

        public static void RelevantTransferWasPromoted(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Warn,
                "Relevant <transfer> for request was promoted.",
                entry,
                EntryPropertiesNames.IsForced,
                EntryPropertiesNames.IsBaseImage,
                EntryPropertiesNames.LogTruncationTargets,
                EntryPropertiesNames.Priority);
        }

        public static void TransferWasCompleted(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Info, "<Transfer> was completed.", entry, EntryPropertiesNames.Status);
        }

        /// <summary>
        /// Passes no extra names, so below debug level only the agent id and volume names follow
        /// the message.
        /// </summary>
        public static void LastTransferRetryingFailed(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Warn, "Last <transfer> retrying was failed. Transfer was removed from queue.", entry);
        }

        public static void ShouldNotRetryTransfer(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Warn, "Should not retry <transfer>. Transfer was removed from queue.", entry);
        }

        public static void ScheduledTransferOfPausedAgentWasDeletedFromQueue(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Info, "Scheduled <transfer> of paused agent was deleted from queue.", entry);
        }

        public static void TransferBlockedByAnotherJob(TransferQueueEntry entry)
        {
            LogEntryAction(
                LogLevel.Warn,
                "<Transfer> can't start because it is blocked by another job. Transfer is delayed until the completion of blocking job.",
                entry);
        }

        /// <summary>
        /// The only event method here that logs at error level.
        /// </summary>
        public static void CannotStartTransfer(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Error, "Cannot start <transfer>.", entry);
        }

        public static void TransferSkipped(TransferQueueEntry entry)
        {
            LogEntryAction(LogLevel.Warn, "<Transfer> was skipped.", entry);
        }

        /// <summary>
        /// Passes the message and arguments to the shared logger unchanged, without the entry id or
        /// detail formatting.
        /// </summary>
        public static void Log(LogLevel logLevel, string msg, params object[] args)
        {
            _logger.Log(logLevel, msg, args);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Expects message to contain &lt;transfer&gt; or &lt;Transfer&gt;; without one, {0} never
        /// appears and the entry id is not written, while {1} still receives the detail text.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ransfer", Justification = "'ransfer' is needed")]
        private static void LogEntryAction(LogLevel logLevel, string message, TransferQueueEntry entry, params string[] properties)
        {
            // The first letter is supplied during replacement so the text keeps the case used in
            // the message: '<Transfer> was completed.' becomes 'Transfer (entry id = {0}) was
            // completed.Entry detail: {1}'.
            const string TransferId = "ransfer (entry id = {0})";
            const string Detail = "Entry detail: {1}";

            // At debug level all nine properties are listed; otherwise Union puts AgentId and
            // VolumesNames first, then the caller's names in their given order, and drops any
            // repeats.
            _logger.Log(
                logLevel,
                message.Replace("<transfer>", "t" + TransferId).Replace("<Transfer>", "T" + TransferId) + Detail,
                entry.Id,
                GenerateEntryDetailInfo(
                    entry,
                    (_logger.IsDebugEnabled ? EntryPropertiesNames.All : EntryPropertiesNames.Necessary.Union(properties)).ToArray()));
        }

        /// <summary>
        /// Each property becomes a new line holding a tab, the name, '=' and the value; a null
        /// value prints as &lt;null&gt;, and any other value is written in its string form by
        /// StringBuilder. For a priority of 5 the piece is a newline, a tab and 'Priority=5'.
        /// </summary>
        private static string GenerateEntryDetailInfo(TransferQueueEntry entry, params string[] properties)
        {
            return properties.SelectMany(
                p => new object[] { Environment.NewLine, "\t", p, "=", EntryPropertiesSelectors[p](entry) ?? "<null>" }).Aggregate(
                    new StringBuilder(),
                    (acc, p) => acc.Append(p))
                .ToString();
        }

        #endregion

        /// <summary>
        /// Display names that serve both as labels in the detail text and as keys of
        /// EntryPropertiesSelectors.
        /// </summary>
        private static class EntryPropertiesNames
        {
            #region Constants

            public const string TransferJobId = "Transfer Job Id";

            public const string VolumesNames = "Volumes Names";

            public const string IsBaseImage = "Is Base Image";

            /// <summary>
            /// Labels the value read from Request.RetryNumber.
            /// </summary>
            public const string RetryCount = "Retry Count";

            public const string IsForced = "Is Forced";

            public const string LogTruncationTargets = "Log Truncation Targets";

            public const string Priority = "Priority";

            public const string AgentId = "Agent Id";

            public const string Status = "Status";

            #endregion

            /// <summary>
            /// This order sets the output order at debug level and the pairing with selectors in
            /// the static constructor, so a new property needs a name here and a selector at the
            /// same position.
            /// </summary>
            public static IEnumerable<string> All
            {
                get
                {
                    yield return AgentId;
                    yield return VolumesNames;
                    yield return IsBaseImage;
                    yield return IsForced;
                    yield return LogTruncationTargets;
                    yield return RetryCount;
                    yield return Priority;
                    yield return Status;
                    yield return TransferJobId;
                }
            }

            /// <summary>
            /// Written for every entry action at any log level.
            /// </summary>
            public static IEnumerable<string> Necessary
            {
                get
                {
                    yield return AgentId;
                    yield return VolumesNames;
                }
            }
        }
    }
}
