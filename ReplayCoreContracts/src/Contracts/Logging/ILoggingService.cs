using System.Collections.Specialized;

namespace Replay.Core.Contracts.Logging
{
    /// <summary>
    /// Trace logs that can be switched on until a date, and the rotation of the log file.
    /// </summary>
    public interface ILoggingService
    {
        StringCollection TraceLogSuggestions { get; }

        EnabledTraceLogsCollection EnabledTraceLogs();

        EnabledTraceLogsCollection AllRegisteredTraceLogs();

        void DisableTraceLogs(StringCollection traceLogsToDisable);

        void EnableTraceLog(EnabledTraceLog traceLog);

        void SetEnabledTraceLogs(EnabledTraceLogsCollection traceLogs);

        void ChangeLogTargetSettings(LogTargetSettings settings);

        LogTargetSettings GetLogTargetSettings();
    }
}
