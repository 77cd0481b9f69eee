/*
 * Checks that DvmPerformanceLoggingService hands settings assigned to it straight to a real
 * DedupeVolumeManager. Its configuration is stored under a per-test temp folder that Dispose
 * removes. Settings that are enabled but lack a usable log folder are not applied.
 */
using System;
using System.IO;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;
using DedupeVolumeManager = Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager;

namespace Replay.Core.Tests.Repositories
{
    public class DvmPerformanceLoggingServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "p3-dvmlog-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        [Fact]
        public void ValidSettingsReachTheEngine()
        {
            using (var engine = new DedupeVolumeManager())
            {
                var service = new DvmPerformanceLoggingService(new ConfigurationService(Path.Combine(_root, "configuration")), engine);
                service.Initialize();
                // After Initialize over empty configuration, logging is off in the engine; this is
                // the baseline for the checks below.
                Assert.False(engine.PerformanceLoggingSettings.Enabled);

                service.Settings = new DvmPerformanceLoggingSettings
                {
                    Enabled = true,
                    LogDirectory = Path.Combine(_root, "logs"),
                    SamplingIntervalSeconds = 5,
                    MaxLogFileSizeMegabytes = 10
                };

                // Assigning Settings alone updates the engine; no other call is made.
                Assert.True(engine.PerformanceLoggingSettings.Enabled);
                Assert.Equal(5U, engine.PerformanceLoggingSettings.SamplingIntervalSeconds);
                Assert.Equal(Path.Combine(_root, "logs"), engine.PerformanceLoggingSettings.LogDirectory);
            }
        }

        [Fact]
        public void InvalidSettingsLeaveTheEngineAsItWas()
        {
            using (var engine = new DedupeVolumeManager())
            {
                var service = new DvmPerformanceLoggingService(new ConfigurationService(Path.Combine(_root, "configuration")), engine);
                service.Initialize();

                // Turned on without a folder to write to.
                service.Settings = new DvmPerformanceLoggingSettings { Enabled = true, LogDirectory = " ", SamplingIntervalSeconds = 5 };

                // A whitespace-only LogDirectory counts as missing, and Enabled stays false, as it
                // was after Initialize.
                Assert.False(engine.PerformanceLoggingSettings.Enabled);
            }
        }
    }
}
