/*
 * One process-wide factory that caches a logger per name and decides which levels are enabled. It
 * writes each entry under one lock: to standard error at or above the console level and, once
 * ConfigureLogFile has set a path, appended to that file. Before each file write the file is
 * rolled into numbered archives once it reaches the size limit. Trace entries are written only for
 * loggers that the trace filters match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Replay.Logging
{
    /// <summary>
    /// Creates the loggers and writes their entries to the console and to a log file.
    /// </summary>
    public sealed class LoggerFactory
    {
        /// <summary>
        /// 50 MB: a file at or above this size is archived before the next write.
        /// </summary>
        private const long DefaultArchiveAboveSize = 50L * 1024 * 1024;
        private const int DefaultMaxArchiveFiles = 10;

        private static readonly LoggerFactory _instance = new LoggerFactory();

        /// <summary>
        /// Guards the logger cache, the trace filters, the file settings and the writer; the level
        /// properties are read without it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, Logger> _loggers = new Dictionary<string, Logger>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive, so a filter differing only in case from one present is not added
        /// again, and Remove matches any case.
        /// </summary>
        private readonly HashSet<string> _traceFilters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private TargetSettings _fileSettings;
        private string _logFilePath;
        private StreamWriter _fileWriter;

        private LoggerFactory()
        {
            MinimumLevel = LogLevel.Debug;
            ConsoleLevel = LogLevel.Info;
        }

        public static LoggerFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The lowest level written to the log file; trace entries need a filter that names their logger.
        /// </summary>
        public LogLevel MinimumLevel { get; set; }

        /// <summary>
        /// The lowest level also written to the console.
        /// </summary>
        public LogLevel ConsoleLevel { get; set; }

        public string LogFilePath
        {
            get { return _logFilePath; }
        }

        /// <summary>
        /// Starts writing to the log file at the path given, with the default archive settings.
        /// </summary>
        public void ConfigureLogFile(string logFilePath)
        {
            lock (_sync)
            {
                // The old writer is closed so the next entry opens the new path. The settings are
                // reset to the defaults, discarding earlier changes.
                CloseFile();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
                _logFilePath = logFilePath;
                _fileSettings = new TargetSettings { ArchiveAboveSize = DefaultArchiveAboveSize, MaxArchiveFiles = DefaultMaxArchiveFiles };
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the caller's method; NoInlining keeps this method a real frame so the
            // index stays right.
            var type = new StackFrame(1, false).GetMethod().DeclaringType;
            // Nested types whose names start with '<' are walked out to their declaring type, so
            // the logger is named after the enclosing class; "Default" is used when no type is
            // found.
            while (type != null && type.IsNested && type.Name.StartsWith("<", StringComparison.Ordinal))
            {
                type = type.DeclaringType;
            }

            return GetLogger(type == null ? "Default" : type.FullName);
        }

        public ILogger GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public ILogger GetLogger(string name)
        {
            lock (_sync)
            {
                Logger logger;
                if (!_loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(this, name);
                    _loggers.Add(name, logger);
                }

                return logger;
            }
        }

        /// <summary>
        /// Returns the settings of the log file, or null when no log file is written.
        /// </summary>
        public TargetSettings GetDefaultTargetSettings()
        {
            lock (_sync)
            {
                // A copy is returned, so changing it has no effect until it is passed to
                // ChangeLogFileSettings.
                return _fileSettings == null
                    ? null
                    : new TargetSettings { ArchiveAboveSize = _fileSettings.ArchiveAboveSize, MaxArchiveFiles = _fileSettings.MaxArchiveFiles };
            }
        }

        public void ChangeLogFileSettings(TargetSettings settings)
        {
            lock (_sync)
            {
                // Ignored until a log file is configured.
                if (_fileSettings != null)
                {
                    _fileSettings = new TargetSettings { ArchiveAboveSize = settings.ArchiveAboveSize, MaxArchiveFiles = settings.MaxArchiveFiles };
                }
            }
        }

        /// <summary>
        /// Writes trace entries of the loggers whose names match the filters (a name, or a prefix ending in '*').
        /// </summary>
        public void EnableTraceLogsFor(IEnumerable<string> filters, bool cleanEarlierFilters)
        {
            lock (_sync)
            {
                if (cleanEarlierFilters)
                {
                    _traceFilters.Clear();
                }

                foreach (var filter in filters)
                {
                    _traceFilters.Add(filter);
                }
            }
        }

        public void DisableTraceLogsFor(IEnumerable<string> filters)
        {
            lock (_sync)
            {
                foreach (var filter in filters)
                {
                    _traceFilters.Remove(filter);
                }
            }
        }

        internal bool IsEnabled(string loggerName, LogLevel level)
        {
            // Trace never passes here, even with MinimumLevel at Trace, and goes to the filters.
            // So does any level below the minimum, so a matched logger writes debug entries even
            // when MinimumLevel is Info.
            if (level >= MinimumLevel && level > LogLevel.Trace)
            {
                return true;
            }

            lock (_sync)
            {
                return _traceFilters.Any(filter => Matches(filter, loggerName));
            }
        }

        internal void Write(LogEntry entry)
        {
            // Formatted outside the lock, so building the text does not hold up other writers.
            var text = entry.ToString();
            lock (_sync)
            {
                if (entry.Level >= ConsoleLevel)
                {
                    Console.Error.WriteLine(text);
                }

                if (_logFilePath == null)
                {
                    return;
                }

                try
                {
                    ArchiveIfNeeded();
                    if (_fileWriter == null)
                    {
                        // Opened on demand in append mode with ReadWrite sharing, so others can
                        // read the file meanwhile; AutoFlush pushes each line to the file at once.
                        _fileWriter = new StreamWriter(new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    }

                    _fileWriter.WriteLine(text);
                }
                catch (IOException exception)
                {
                    // An IOException is reported on standard error and does not reach the caller;
                    // the entry is then missing from the file.
                    Console.Error.WriteLine("Cannot write the log file '{0}': {1}", _logFilePath, exception.Message);
                }
            }
        }

        private static bool Matches(string filter, string loggerName)
        {
            if (filter.EndsWith("*", StringComparison.Ordinal))
            {
                // "Replay.Logging*" matches "replay.logging.Logger", with case ignored.
                return loggerName.StartsWith(filter.Substring(0, filter.Length - 1), StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(filter, loggerName, StringComparison.OrdinalIgnoreCase);
        }

        private void ArchiveIfNeeded()
        {
            var file = new FileInfo(_logFilePath);
            // No archiving when the limit is zero or less, when the file is missing, or when it is
            // still below the limit.
            if (_fileSettings.ArchiveAboveSize <= 0 || !file.Exists || file.Length < _fileSettings.ArchiveAboveSize)
            {
                return;
            }

            // The writer must be closed before the file can be moved; Write reopens it afterwards.
            CloseFile();
            // Shifts archives up starting from the highest kept number: with 10 archives .9
            // becomes .10, down to .1 becoming .2. Each target is deleted first because File.Move
            // fails on an existing file.
            for (var index = _fileSettings.MaxArchiveFiles - 1; index >= 1; index--)
            {
                var older = _logFilePath + "." + index;
                if (File.Exists(older))
                {
                    var newer = _logFilePath + "." + (index + 1);
                    File.Delete(newer);
                    File.Move(older, newer);
                }
            }

            if (_fileSettings.MaxArchiveFiles > 0)
            {
                File.Delete(_logFilePath + ".1");
                File.Move(_logFilePath, _logFilePath + ".1");
            }
            else
            {
                File.Delete(_logFilePath);
            }

            // Deletes the file one past the kept count, for example .11 with 10 archives; the
            // shift never creates it, but one may exist from a larger count set before.
            var dropped = _logFilePath + "." + (_fileSettings.MaxArchiveFiles + 1);
            if (File.Exists(dropped))
            {
                File.Delete(dropped);
            }
        }

        private void CloseFile()
        {
            if (_fileWriter != null)
            {
                _fileWriter.Dispose();
                _fileWriter = null;
            }
        }
    }
}
