/*
 * Keeps a set of trace-log rules, each a filter string with an end date and an enabled flag, and
 * mirrors it into LoggerFactory and into the EnabledTraceLogs setting of its configuration
 * namespace. Public methods enable, disable or replace rules under one lock, update LoggerFactory,
 * then persist the whole set. A timer started in the constructor disables rules whose end date has
 * passed, once a minute. Initialize pushes the persisted unexpired filters and the configured
 * archive limits to LoggerFactory, and TraceLogSuggestions lazily builds candidate filters by
 * reflecting over loaded assemblies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Logging;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Licensing;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Logging
{
   public class LoggingService : ConfigurableService<LoggingConfiguration>, ILoggingService
   {
      /// <summary>
      /// Milliseconds, used as both the timer's first due time and its period, so expiry is checked
      /// every minute.
      /// </summary>
      private const long TimerTimeout = 60000;
      /// <summary>
      /// An assembly's AssemblyCompanyAttribute must contain this substring, case-sensitively, for
      /// its types to become filter suggestions.
      /// </summary>
      private const string CompanyName = "Quest";
      private const string ServiceConfigurationName = "LoggingService";
      private const string EnabledTraceLogsConfigurationName = "EnabledTraceLogs";
      private const string LogTargetSettingsConfigurationName = "LogTargetSettings";
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
      /// <summary>
      /// Built on the first read of TraceLogSuggestions; Lazy's default thread-safety mode runs the
      /// reflection scan once even when first reads are concurrent.
      /// </summary>
      private readonly Lazy<StringCollection> _typeNameFilters;
      /// <summary>
      /// Holds all registered rules, enabled or not, with duplicates decided by EnabledTraceLog's
      /// own equality; guarded by _traceLogSync because the timer callback runs on a thread-pool
      /// thread.
      /// </summary>
      private readonly HashSet<EnabledTraceLog> _traceLogRules;
      private readonly object _traceLogSync;
      /// <summary>
      /// Set to null after disposal so a second Dispose skips the wait.
      /// </summary>
      private Timer _traceLogsTimer;
      private bool _initialized;

      public LoggingService([NotNull] IConfigurationService configurationService)
         : base(configurationService.OpenChildNamespace(ServiceConfigurationName), string.Empty, false)
      {
         _traceLogSync = new object();
         _typeNameFilters = new Lazy<StringCollection>(DetermineAvailableFilters);
         // Rules are loaded here rather than in Initialize, so the query methods return persisted
         // rules even before initialization.
         _traceLogRules = new HashSet<EnabledTraceLog>(ConfigurationService.ReadSingleSetting<EnabledTraceLogsCollection>(EnabledTraceLogsConfigurationName));
         _traceLogsTimer = new Timer(state => DisableExpiredTraceLogs(), null, TimerTimeout, TimerTimeout);
      }

      public StringCollection TraceLogSuggestions
      {
         get { return _typeNameFilters.Value; }
      }

      public override void Initialize()
      {
         // Repeat calls are no-ops, so base initialization and the push to LoggerFactory happen
         // once.
         if (!_initialized)
         {
            base.Initialize();

            InitializeLoggerSettings();
            _initialized = true;
         }
      }

      public EnabledTraceLogsCollection EnabledTraceLogs()
      {
         // The new collection is built under the lock, so enumerating the set never overlaps the
         // timer or other writers changing it.
         lock (_traceLogSync)
         {
            return new EnabledTraceLogsCollection(_traceLogRules.Where(tl => tl.IsEnabled));
         }
      }

      public EnabledTraceLogsCollection AllRegisteredTraceLogs()
      {
         lock (_traceLogSync)
         {
            return new EnabledTraceLogsCollection(_traceLogRules);
         }
      }

      public void DisableTraceLogs([NotNull] StringCollection traceLogsToDisable)
      {
         lock (_traceLogSync)
         {
            var traceLogs = new EnabledTraceLogsCollection(_traceLogRules);
            bool traceLogsRulesChanged = false;
            foreach (var traceLog in traceLogs)
            {
               // A rule matches only when its Filter equals a requested string exactly, since
               // StringCollection.Contains uses ordinal, case-sensitive string equality.
               if (traceLogsToDisable.Contains(traceLog.Filter))
               {
                  traceLog.IsEnabled = false;
                  traceLogsRulesChanged = true;
               }
            }

            // When nothing matches, LoggerFactory and the stored setting stay untouched and no
            // error is raised; otherwise the full requested list, matched or not, goes to
            // LoggerFactory.
            if (traceLogsRulesChanged)
            {
               LoggerFactory.Instance.DisableTraceLogsFor(traceLogsToDisable.Cast<string>());
               ConfigurationService.WriteSingleSetting(EnabledTraceLogsConfigurationName, traceLogs);
            }
         }
      }

      public void EnableTraceLog([NotNull] EnabledTraceLog traceLog)
      {
         // The check uses current UTC time and writes the flag onto the caller's object even when
         // the call then throws: an EndDate one hour ahead gives true, an EndDate already past
         // gives false and the exception below.
         traceLog.IsEnabled = traceLog.EndDate > DateTime.Now.ToUniversalTime();
         if (!traceLog.IsEnabled)
         {
            throw new InvalidOperationException(SafeFormatter.Format(LoggingLocalization.Culture, LoggingLocalization.CannotEnableFilterAlredyExpired, traceLog.Filter));
         }

         lock (_traceLogSync)
         {
            // A rule equal to one already registered is rejected before LoggerFactory or the
            // stored setting is touched.
            var added = _traceLogRules.Add(traceLog);
            if (!added)
            {
               throw new InvalidOperationException(SafeFormatter.Format(LoggingLocalization.Culture, LoggingLocalization.CannotAddFilterAlreadyExists, traceLog.Filter));
            }

            var enabledTraceLogsCollection = new EnabledTraceLogsCollection(_traceLogRules);
            // false keeps the filters LoggerFactory already has enabled and adds only this one.
            LoggerFactory.Instance.EnableTraceLogsFor(new[] { traceLog.Filter }, false);
            ConfigurationService.WriteSingleSetting(EnabledTraceLogsConfigurationName, enabledTraceLogsCollection);
         }
      }

      public void SetEnabledTraceLogs([NotNull] EnabledTraceLogsCollection traceLogs)
      {
         var nowTime = DateTime.Now.ToUniversalTime();
         // Expired rules stay in the new set but are forced to disabled; the flags change on the
         // caller's objects before the lock is taken.
         foreach (var traceLog in traceLogs)
         {
            traceLog.IsEnabled = traceLog.IsEnabled && traceLog.EndDate > nowTime;
         }

         lock (_traceLogSync)
         {
            // Replaces the whole set, so any rule absent from traceLogs is dropped and, with the
            // true flag below, disabled in LoggerFactory.
            _traceLogRules.Clear();
            _traceLogRules.UnionWith(traceLogs);

            var enabledTraceLogsCollection = new EnabledTraceLogsCollection(_traceLogRules);
            LoggerFactory.Instance.EnableTraceLogsFor(enabledTraceLogsCollection.Where(x => x.IsEnabled).Select(log => log.Filter), true /*Clean earlier configuration*/);
            ConfigurationService.WriteSingleSetting(EnabledTraceLogsConfigurationName, enabledTraceLogsCollection);
         }
      }

      public void ChangeLogTargetSettings([NotNull] LogTargetSettings settings)
      {
         if (settings == null) { throw new ArgumentNullException("settings"); }

         if (!settings.IsArchiveSizeValid())
         {
            // The message quotes 26214400 and 1073741824 bytes, which are 25 MiB and 1 GiB, as the
            // allowed archive size range.
            throw new InvalidOperationException(SafeFormatter.Format(LoggingLocalization.Culture, LoggingLocalization.CannotApplyTargetSettingsInvalidArchiveSize, BytesFormatter.Format(26214400L), BytesFormatter.Format(1073741824L)));
         }

         if (!settings.IsArchiveFilesCountValid())
         {
            throw new InvalidOperationException(SafeFormatter.Format(LoggingLocalization.Culture, LoggingLocalization.CannotApplyTargetSettingsInvalidArchiveFilesCount, 3, 100));
         }

         // LoggerFactory is changed before persisting, so if it throws, the stored settings remain
         // as they were.
         LoggerFactory.Instance.ChangeLogFileSettings(new TargetSettings { ArchiveAboveSize = settings.ArchiveAboveSize, MaxArchiveFiles = settings.MaxArchiveFiles });
         ConfigurationService.WriteSingleSetting(LogTargetSettingsConfigurationName, settings);
      }

      public LogTargetSettings GetLogTargetSettings()
      {
         // Reads the limits currently in effect in LoggerFactory rather than the stored
         // configuration.
         var targetSettings = LoggerFactory.Instance.GetDefaultTargetSettings();
         if (targetSettings == null)
         {
            throw new InvalidOperationException(LoggingLocalization.DefaultLogTargetNotSpecified);
         }
         return new LogTargetSettings
                   {
                      MaxArchiveFiles = targetSettings.MaxArchiveFiles,
                      ArchiveAboveSize = targetSettings.ArchiveAboveSize
                   };
      }

      protected override void ApplyConfiguration(LoggingConfiguration oldConfiguration, LoggingConfiguration newConfiguration)
      {
         //Applying of configuration is not supported.
      }

      protected override void Dispose(bool disposing)
      {
         // Timer.Dispose(WaitHandle) signals the handle once any running callback has finished, so
         // waiting keeps DisableExpiredTraceLogs from overlapping base.Dispose.
         if (_traceLogsTimer != null)
         {
            using (var waitHandle = new ManualResetEvent(false))
            {
               _traceLogsTimer.Dispose(waitHandle);
               waitHandle.WaitOne();
               _traceLogsTimer = null;
            }
         }

         base.Dispose(disposing);
      }

      private void DisableExpiredTraceLogs()
      {
         lock (_traceLogSync)
         {
            var nowTime = DateTime.Now.ToUniversalTime();
            var expiredEnabledUntilFilters = new List<string>();
            var traceLogs = new EnabledTraceLogsCollection(_traceLogRules);
            // Expiry is inclusive (now >= EndDate), which agrees with EnableTraceLog enabling only
            // when EndDate is strictly later than now.
            foreach (var enableTraceLogs in traceLogs.Where(enableTraceLogs => enableTraceLogs.IsEnabled && nowTime >= enableTraceLogs.EndDate))
            {
               enableTraceLogs.IsEnabled = false;
               expiredEnabledUntilFilters.Add(enableTraceLogs.Filter);
            }

            // The setting is written only when at least one rule expired, so ticks with nothing
            // expired write nothing.
            if (expiredEnabledUntilFilters.Any())
            {
               LoggerFactory.Instance.DisableTraceLogsFor(expiredEnabledUntilFilters.ToArray());
               ConfigurationService.WriteSingleSetting(EnabledTraceLogsConfigurationName, traceLogs);
            }
         }
      }

      private void InitializeLoggerSettings()
      {
         lock (_traceLogSync)
         {
            // Rules already expired are skipped here but not marked disabled; the next timer tick
            // marks and persists them.
            if (_traceLogRules.Any())
            {
               var nowTime = DateTime.Now.ToUniversalTime();
               var traceLogs = new EnabledTraceLogsCollection(_traceLogRules);
               // false keeps any filters already enabled in LoggerFactory.
               LoggerFactory.Instance.EnableTraceLogsFor(
                  traceLogs.Where(log => log.IsEnabled && log.EndDate > nowTime).Select(log => log.Filter), false
                  );
            }
         }

         // If the stored limits are null or out of range, a warning is logged and LoggerFactory
         // keeps its current file settings.
         var logTargetSettings = CurrentConfiguration.LogTargetSettings;
         if (logTargetSettings == null)
         {
            _logger.Warn("Skip applying log target settings, because they don't exist in the registry");
            return;
         }

         if (!logTargetSettings.IsValid())
         {
            _logger.Warn("Skip applying log target settings (archive count: {0}, file size {1}), because they're out of limitation range", logTargetSettings.MaxArchiveFiles, logTargetSettings.ArchiveAboveSize);
            return;
         }

         LoggerFactory.Instance.ChangeLogFileSettings(new TargetSettings { MaxArchiveFiles = logTargetSettings.MaxArchiveFiles, ArchiveAboveSize = logTargetSettings.ArchiveAboveSize });
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This operation shouldn't throw")]
      private static StringCollection DetermineAvailableFilters()
      {
         var availableFilters = new StringCollection();
         var availableFiltersSet = new HashSet<string>();
         Stopwatch reflectionStopWatch = Stopwatch.StartNew();

         try
         {
            // Only assemblies loaded in the AppDomain at first access are scanned; assemblies
            // loaded later never appear because the result is cached.
            var assemblies = GetCompanyLoggingReferencedAssemblies();
            // Excludes nested types, interfaces, enums, AutoClass types, compiler-generated or
            // native C++ types, types in empty or native namespaces, and exception types.
            foreach (var availableTypes in assemblies.Select(assembly => assembly.GetTypes().Where(
               t => !t.IsAutoClass && !t.IsNested && !t.IsInterface && !t.IsEnum && !IsCompilerGeneratedOrNative(t) && !HasNativeNamespace(t.Namespace) && !IsException(t))
               .Select(t => t.FullName)))
            {
               foreach (var availableType in availableTypes)
               {
                  availableFiltersSet.Add(availableType);
                  AddTopLevelNamespaces(availableType, availableFiltersSet);
               }
            }

            // Added after the scan, so if reflection throws, "*" is missing and only the names
            // collected before the failure are returned.
            availableFiltersSet.Add("*");
         }
         catch (Exception exception)
         {
            // Catching here keeps the failure out of the Lazy, which would otherwise cache the
            // exception and rethrow it on every read.
            _logger.WarnException(exception, "Error has occurred during the reflection");
         }

         availableFilters.AddRange(availableFiltersSet.ToArray());

         reflectionStopWatch.Stop();
         _logger.Debug("Found {0} available filters. It took: {1}", availableFilters.Count, reflectionStopWatch.Elapsed);

         return availableFilters;
      }

      private static IEnumerable<Assembly> GetCompanyLoggingReferencedAssemblies()
      {
         var loggerAssemblyName = typeof(ILogger).Assembly.GetName().Name;
         var companyLoggingReferencedAssemblies = new List<Assembly>();
         foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
         {
            var assemblyCompanyAttribute = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true).FirstOrDefault();
            if (assemblyCompanyAttribute == null) { continue; }

            var assemblyCompany = assemblyCompanyAttribute as AssemblyCompanyAttribute;
            if (assemblyCompany == null || !assemblyCompany.Company.Contains(CompanyName)) { continue; }

            // Counts only direct references, matched by simple name while ignoring case and
            // version.
            if (assembly.GetReferencedAssemblies().Any(x => string.Equals(x.Name, loggerAssemblyName, StringComparison.OrdinalIgnoreCase)))
            {
               companyLoggingReferencedAssemblies.Add(assembly);
            }
         }

         return companyLoggingReferencedAssemblies;
      }

      /// <summary>
      /// Receives a type's full name and adds each enclosing prefix followed by ".*": "A.B.C" adds
      /// "A.B.*", then "A.*". A prefix already present had its shorter prefixes added with it, so
      /// the loop stops early.
      /// </summary>
      private static void AddTopLevelNamespaces(string currentNamespace, ISet<string> namespaces)
      {
         while (!string.IsNullOrEmpty(currentNamespace))
         {
            int lastDotIndex = currentNamespace.LastIndexOf('.');
            // A name without a dot, or whose only dot is at index 0, adds nothing further.
            if (lastDotIndex > 0)
            {
               string subNamespace = currentNamespace.Substring(0, lastDotIndex);
               bool added = namespaces.Add(subNamespace + ".*");
               if (!added) { break; }

               currentNamespace = subNamespace;
            }
            else
            {
               break;
            }
         }
      }

      private static bool IsCompilerGeneratedOrNative(Type type)
      {
         // inherit is false, so only attributes declared on the type itself count.
         return type.GetCustomAttributes(false).Any(
            attribute => attribute is CompilerGeneratedAttribute || attribute is NativeCppClassAttribute);
      }

      private static bool HasNativeNamespace(string nameSpace)
      {
         // A null namespace marks a global-namespace type, which is excluded too; "msclr.interop"
         // matches case-insensitively, while "CrtImplementationDetails" is a case-sensitive
         // substring.
         return string.IsNullOrWhiteSpace(nameSpace) ||
                string.Equals(nameSpace, "msclr.interop", StringComparison.OrdinalIgnoreCase) ||
                nameSpace.Contains("CrtImplementationDetails");
      }

      private static bool IsException(Type type)
      {
         // Walks base types recursively until null or Object yields false: ArgumentNullException
         // goes to ArgumentException, then SystemException, then Exception, and returns true.
         if (type == null || type == typeof(Object)) { return false; }
         if (type == typeof(Exception)) { return true; }

         return IsException(type.BaseType);
      }
   }
}
