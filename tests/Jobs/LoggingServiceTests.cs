/*
 * Tests LoggingService over a ConfigurationService rooted at a new temp folder for each test
 * instance, and Dispose deletes that folder. Trace logs are enabled for one filter name with an
 * end date. They are then listed as enabled or registered, disabled, and checked to survive a new
 * service on the same folder. Log target settings outside their limits are refused. Each service
 * is disposed by its using block before the next one is created on the folder.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Logging;
using Replay.Core.Implementation.Logging;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class LoggingServiceTests : IDisposable
    {
        /// <summary>
        /// Used only as a filter key, matched against the listed entries.
        /// </summary>
        private const string Filter = "Replay.Core.Implementation.Logging.LoggingServiceTestsFilter";

        /// <summary>
        /// xUnit creates a class instance for each test, so each test gets its own folder and no
        /// files are shared.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-logging-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void TraceLogIsEnabledUntilItsEndDateAndKept()
        {
            using (var service = new LoggingService(new ConfigurationService(_folder)))
            {
                service.EnableTraceLog(new EnabledTraceLog { Filter = Filter, EndDate = DateTime.UtcNow.AddHours(1) });

                Assert.Contains(service.EnabledTraceLogs(), x => x.Filter == Filter && x.IsEnabled);
            }

            // A second service on the same folder, created after the first was disposed, still
            // lists the filter, so the registration was stored in the folder.
            using (var restarted = new LoggingService(new ConfigurationService(_folder)))
            {
                Assert.Contains(restarted.AllRegisteredTraceLogs(), x => x.Filter == Filter);
            }
        }

        [Fact]
        public void ExpiredOrRepeatedTraceLogIsRefused()
        {
            using (var service = new LoggingService(new ConfigurationService(_folder)))
            {
                // An end date in the past is refused, and the failed call registers nothing.
                Assert.Throws<InvalidOperationException>(() => service.EnableTraceLog(new EnabledTraceLog { Filter = Filter, EndDate = DateTime.UtcNow.AddMinutes(-1) }));
                Assert.Empty(service.AllRegisteredTraceLogs());

                service.EnableTraceLog(new EnabledTraceLog { Filter = Filter, EndDate = DateTime.UtcNow.AddHours(1) });
                // The same filter again with a later end date is refused, and the first
                // registration stays the only one.
                Assert.Throws<InvalidOperationException>(() => service.EnableTraceLog(new EnabledTraceLog { Filter = Filter, EndDate = DateTime.UtcNow.AddHours(2) }));
                Assert.Single(service.AllRegisteredTraceLogs());
            }
        }

        [Fact]
        public void DisabledTraceLogStaysRegistered()
        {
            using (var service = new LoggingService(new ConfigurationService(_folder)))
            {
                service.EnableTraceLog(new EnabledTraceLog { Filter = Filter, EndDate = DateTime.UtcNow.AddHours(1) });

                service.DisableTraceLogs(new StringCollection { Filter });

                Assert.Empty(service.EnabledTraceLogs());
                // Still registered after the disable, now with IsEnabled false.
                Assert.False(service.AllRegisteredTraceLogs().Single().IsEnabled);
            }
        }

        [Fact]
        public void LogRotationOutsideItsLimitsIsRefused()
        {
            using (var service = new LoggingService(new ConfigurationService(_folder)))
            {
                // Refused with ArchiveAboveSize 1024. The next call keeps the size at
                // MinArchiveAboveSize, which points its refusal at MaxArchiveFiles = 1.
                Assert.Throws<InvalidOperationException>(() => service.ChangeLogTargetSettings(new LogTargetSettings { ArchiveAboveSize = 1024, MaxArchiveFiles = 10 }));
                Assert.Throws<InvalidOperationException>(() => service.ChangeLogTargetSettings(new LogTargetSettings { ArchiveAboveSize = LogTargetSettings.MinArchiveAboveSize, MaxArchiveFiles = 1 }));
                // Null throws ArgumentNullException rather than the InvalidOperationException
                // thrown for out-of-range values.
                Assert.Throws<ArgumentNullException>(() => service.ChangeLogTargetSettings(null));
            }
        }

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder, and a test may never create it.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }
    }
}
