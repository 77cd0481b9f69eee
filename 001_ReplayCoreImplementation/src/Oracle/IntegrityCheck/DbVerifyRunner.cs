/*
 * Runs the Oracle dbv.exe verifier on one data file and turns its summary into an
 * OracleDataIntegrityCheckResult. Run starts the tool through an IProcessRunnerFactory with
 * ORACLE_HOME set and waits for it under a cancellation token. It throws on a nonzero exit code
 * and otherwise hands the captured error-stream text to ParseOutput. ParseOutput pulls each
 * counter out of that text with one shared regex through FindValue, leaving -1 for counters that
 * never appear. SetFileIntegrityState then derives Passed or Failed from the failure counters.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.StatusWriter;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Logging;

#pragma warning disable 1591

namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
    /// <summary>
    /// Run keeps all per-run data in locals and only reads the three readonly constructor values,
    /// so one instance can check several files in sequence, as the job does.
    /// </summary>
    public sealed class DbVerifyRunner
    {
        /// <summary>
        /// dbvRootPath is the directory holding dbv.exe; oracleHomePath reaches the tool only as
        /// ORACLE_HOME. Neither value is checked here.
        /// </summary>
        public DbVerifyRunner(IProcessRunnerFactory runnerFactory, string dbvRootPath, string oracleHomePath)
        {
            _dbvRootPath = dbvRootPath;
            _runnerFactory = runnerFactory;
            _oracleHomePath = oracleHomePath;
        }

        public OracleDataIntegrityCheckResult Run(string filePath, CancellationToken cancellationToken)
        {
            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            // The writer is built over outputBuilder and errorBuilder; the text in errorBuilder is
            // what both the failure message and the parser read.
            using (var statusWriter = new StatusWriterString(outputBuilder, errorBuilder))
            {
                var dbvFilePath = Path.Combine(_dbvRootPath, DbVerifyFileName);
                _logger.Debug("database verify executable: {0}", dbvFilePath);

                var processStartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", dbvFilePath),
                    Arguments = string.Format(CultureInfo.InvariantCulture, DbVerifyCommandLine, filePath),
                };
                // Writing to EnvironmentVariables starts from a copy of the current process
                // environment, so the child inherits everything and only ORACLE_HOME is
                // overridden.
                processStartInfo.EnvironmentVariables[OracleHomeEnvironmentVariableName] = _oracleHomePath;

                // A cancellation requested before this point throws before any process is started;
                // after it, cancellation depends on Wait.
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug("Running integrity check for data file: {0}", filePath);

                using (var processRunner = _runnerFactory.Create(processStartInfo, statusWriter, false))
                {
                    processRunner.Start();
                    processRunner.Wait(cancellationToken);

                    _logger.Debug("{0} has finished execution with exit code {1}", DbVerifyFileName, processRunner.ExitCode);
                    // Any nonzero exit code counts as failure, and no parsing happens in that
                    // case; the exception message carries whatever error text was captured.
                    if (processRunner.ExitCode != SuccessExitCode)
                    {
                        string message = string.Format(
                            CultureInfo.InvariantCulture,
                            "Failed to execute {0}: {1}",
                            DbVerifyFileName,
                            errorBuilder);
                        throw new InvalidOperationException(message);
                    }
                }

                _logger.Debug("dbv output: {0}", outputBuilder);
                _logger.Debug("dbv error output: {0}", errorBuilder);

                // The summary counters are parsed from the error-stream text, not from
                // outputBuilder.
                return ParseOutput(errorBuilder.ToString());
            }
        }

        /// <summary>
        /// Internal and static, so parsing can be exercised on a string without running dbv. Each
        /// counter comes from the first regex match whose named group for it is non-empty. For
        /// example, text containing "\r\nTotal Pages Failing   (Data) : 3" yields DataBlockFailed =
        /// 3, while a report with no Lob lines leaves both Lob fields at -1.
        /// </summary>
        internal static OracleDataIntegrityCheckResult ParseOutput(string output)
        {
            var matches = OutputRegex.Matches(output).OfType<Match>().ToArray();

            var result = new OracleDataIntegrityCheckResult
            {
                RawOutput = output,
                TotalPagesExamined = FindValue(matches, "TotalPagesExamined"),
                DataBlockProcessed = FindValue(matches, "DataBlockProcessed"),
                DataBlockFailed = FindValue(matches, "DataBlockFailed"),
                IndexBlockProcessed = FindValue(matches, "IndexBlockProcessed"),
                IndexBlockFailed = FindValue(matches, "IndexBlockFailed"),
                LobBlockProcessed = FindValue(matches, "LobBlockProcessed"),
                LobBlockFailed = FindValue(matches, "LobBlockFailed"),
                SegBlockProcessed = FindValue(matches, "SegBlockProcessed"),
                SegBlockFailed = FindValue(matches, "SegBlockFailed"),
                OtherBlockProcessed = FindValue(matches, "OtherBlockProcessed"),
                EmptyBlockCount = FindValue(matches, "EmptyBlockCount"),
                MarkedCorruptBlockCount = FindValue(matches, "MarkedCorruptBlockCount"),
                InfluxBlockCount = FindValue(matches, "InfluxBlockCount"),
                EncryptedBlockCount = FindValue(matches, "EncryptedBlockCount")
            };

            SetFileIntegrityState(ref result);

            return result;
        }

        /// <summary>
        /// Scans the matches in order and returns the first non-empty capture for the group. A
        /// group that took no part in a match has an empty Value, so the bare line-break
        /// alternative never supplies a number. long.Parse throws OverflowException for a digit run
        /// beyond the range of long.
        /// </summary>
        private static long FindValue(Match[] matches, string field)
        {
            foreach (var match in matches)
            {
                var value = match.Groups[field].Value;

                if (!string.IsNullOrEmpty(value))
                {
                    return long.Parse(value, CultureInfo.InvariantCulture);
                }
            }

            // -1 marks a counter that dbv did not report, which keeps it apart from a reported 0.
            return -1;
        }

        /// <summary>
        /// Passed needs zero Data and Index failures and zero marked-corrupt pages, while Lob and
        /// Seg failures may be 0 or -1 (not reported). A missing Data, Index or Marked Corrupt line
        /// (-1) therefore gives Failed, as does any positive count.
        /// </summary>
        private static void SetFileIntegrityState(ref OracleDataIntegrityCheckResult result)
        {
            if (result.DataBlockFailed == 0 &&
                result.IndexBlockFailed == 0 &&
                (result.LobBlockFailed == 0 || result.LobBlockFailed == -1) &&
                (result.SegBlockFailed == 0 || result.SegBlockFailed == -1) &&
                result.MarkedCorruptBlockCount == 0)
            {
                result.LastFileIntegrityState = Common.Contracts.Metadata.Oracle.Enums.FileIntegrityState.Passed;
            }
            else
            {
                result.LastFileIntegrityState = Common.Contracts.Metadata.Oracle.Enums.FileIntegrityState.Failed;
            }
        }

        private const string DbVerifyFileName = "dbv.exe";
        /// <summary>
        /// {0} is the data file path, placed inside single quotes.
        /// </summary>
        private const string DbVerifyCommandLine = "FILE='{0}' FEEDBACK=0";
        private const string OracleHomeEnvironmentVariableName = "ORACLE_HOME";
        private const int SuccessExitCode = 0;

        /// <summary>
        /// Every counter alternative requires a preceding \r\n, so output with bare \n line ends
        /// matches none of them and every counter stays -1. The final bare \r\n alternative
        /// consumes any other line break, with all named groups empty. The regex is compiled once
        /// and shared by all instances.
        /// </summary>
        private static readonly Regex OutputRegex = new Regex(
            "\r\nTotal Pages Examined\\s*: (?<TotalPagesExamined>\\d+)|" +
            "\r\nTotal Pages Processed\\s*\\(Data\\)\\s*: (?<DataBlockProcessed>\\d+)|" +
            "\r\nTotal Pages Failing\\s*\\(Data\\)\\s*: (?<DataBlockFailed>\\d+)|" +
            "\r\nTotal Pages Processed\\s*\\(Index\\)\\s*: (?<IndexBlockProcessed>\\d+)|" +
            "\r\nTotal Pages Failing\\s*\\(Index\\)\\s*: (?<IndexBlockFailed>\\d+)|" +
            "\r\nTotal Pages Processed\\s*\\(Lob\\)\\s*: (?<LobBlockProcessed>\\d+)|" +
            "\r\nTotal Pages Failing\\s*\\(Lob\\)\\s*: (?<LobBlockFailed>\\d+)|" +
            "\r\nTotal Pages Processed\\s*\\(Seg\\)\\s*: (?<SegBlockProcessed>\\d+)|" +
            "\r\nTotal Pages Failing\\s*\\(Seg\\)\\s*: (?<SegBlockFailed>\\d+)|" +
            "\r\nTotal Pages Processed\\s*\\(Other\\)\\s*: (?<OtherBlockProcessed>\\d+)|" +
            "\r\nTotal Pages Empty\\s*: (?<EmptyBlockCount>\\d+)|" +
            "\r\nTotal Pages Marked Corrupt\\s*: (?<MarkedCorruptBlockCount>\\d+)|" +
            "\r\nTotal Pages Influx\\s*: (?<InfluxBlockCount>\\d+)|" +
            "\r\nTotal Pages Encrypted\\s*: (?<EncryptedBlockCount>\\d+)|" +
            "\r\n",
            RegexOptions.Compiled);

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly string _dbvRootPath;
        private readonly string _oracleHomePath;
        private readonly IProcessRunnerFactory _runnerFactory;
    }
}
