/*
 * Tests the service host and configurable services. The first test registers three nested services
 * in the opposite order to their dependency and starts a host with its own container, a free port
 * and a temporary data folder. The static Started list then shows the base service initialized
 * before its dependent, while the throwing service appears only in ServicesFailedToInitialize. The
 * second test runs SettingsService over a folder-backed ConfigurationService. It checks defaults,
 * persistence across instances, rejection of invalid writes, mending of an invalid stored value,
 * and defaults for missing settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Ioc;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Xunit;

namespace Replay.Core.Tests.Start
{
    public class ServiceHostRulesTests
    {
        /// <summary>
        /// Static because the host creates the service instances itself and the test cannot reach
        /// them. It is cleared at the start of the test, since a static list outlives each test
        /// instance.
        /// </summary>
        private static readonly List<string> Started = new List<string>();

        [Fact]
        public void ServicesStartAfterTheirDependenciesAndAFailureStopsOnlyItsService()
        {
            Started.Clear();
            var dataFolder = Path.Combine(Path.GetTempPath(), "service-host-test-" + Guid.NewGuid().ToString("N"));
            // A free port keeps the host from colliding with anything already listening.
            var configuration = new ServiceHostConfiguration { ServiceBaseAddress = "http://localhost:" + StartedCore.GetFreePort() + "/ralridor", DataFolder = dataFolder };
            try
            {
                using (var host = new Replay.ServiceHost.Implementation.Hosting.ServiceHost(configuration, new Container()))
                {
                    // The dependent service is added first and its base last, so the order
                    // recorded in Started comes from the dependency, not from registration.
                    host.AddService(typeof(DependentService));
                    host.AddService(typeof(FailingService));
                    host.AddService(typeof(BaseLevelService));

                    host.Start();

                    // The failing service records nothing, and its failure does not keep the other
                    // two from starting.
                    Assert.Equal(new[] { "base", "dependent" }, Started);
                    // Failures are keyed by the service type's full name.
                    Assert.Equal(new[] { typeof(FailingService).FullName }, host.ServicesFailedToInitialize.Keys.ToArray());
                    Assert.IsType<InvalidOperationException>(host.ServicesFailedToInitialize.Values.Single());
                }
            }
            finally
            {
                // The folder may not exist if the host failed before creating it.
                if (Directory.Exists(dataFolder))
                {
                    Directory.Delete(dataFolder, true);
                }
            }
        }

        [Fact]
        public void ConfigurationWrittenByAServiceIsReadAgainAfterARestart()
        {
            var folder = Path.Combine(Path.GetTempPath(), "configuration-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var first = new SettingsService(new ConfigurationService(folder));
                first.Initialize();
                // Nothing is stored yet, so the read returns the constructor default of 5.
                Assert.Equal(5, first.ReadConfiguration().Retries);
                first.WriteConfiguration(new TestSettings { Retries = 9, Names = new List<string> { "a", "b" } });

                // A second service over the same folder stands in for a restart.
                var second = new SettingsService(new ConfigurationService(folder));
                second.Initialize();

                Assert.Equal(9, second.ReadConfiguration().Retries);
                Assert.Equal(new[] { "a", "b" }, second.ReadConfiguration().Names);
                // AppliedRetries shows that Initialize passed the stored value to
                // ApplyConfiguration.
                Assert.Equal(9, second.AppliedRetries);
                // -1 fails CheckConfigurationIsValid, and the next line shows the stored value
                // stays at 9.
                Assert.Throws<InvalidConfigurationException>(() => second.WriteConfiguration(new TestSettings { Retries = -1 }));
                Assert.Equal(9, second.ReadConfiguration().Retries);

                // A stored configuration that fails the check is mended on read and written back.
                new ConfigurationService(folder).WriteSingleSetting("Settings", new TestSettings { Retries = -3 });
                Assert.Equal(0, second.ReadConfiguration().Retries);
                TestSettings stored;
                // A fresh ConfigurationService confirms the mended value of 0 reached storage, not
                // just the returned object.
                Assert.True(new ConfigurationService(folder).TryReadSingleSetting("Settings", out stored));
                Assert.Equal(0, stored.Retries);

                // A missing setting reads as a new one: the first report has no earlier end time, no trace log is enabled yet.
                Assert.Equal(DateTime.MinValue, new ConfigurationService(folder).ReadSingleSetting<DateTime>("missing"));
                // A missing list reads as an empty list rather than null.
                Assert.Empty(new ConfigurationService(folder).ReadSingleSetting<List<string>>("missing"));
            }
            finally
            {
                // The recursive delete removes every file the configuration service wrote.
                Directory.Delete(folder, true);
            }
        }

        public class BaseLevelService : BaseService
        {
            public override void Initialize()
            {
                base.Initialize();
                Started.Add("base");
            }
        }

        /// <summary>
        /// Together with the constructor parameter, the attribute ties this service to
        /// BaseLevelService, which the test expects to start first.
        /// </summary>
        [DependsOnService(typeof(BaseLevelService))]
        public class DependentService : BaseService
        {
            public DependentService(BaseLevelService dependency)
            {
            }

            public override void Initialize()
            {
                base.Initialize();
                Started.Add("dependent");
            }
        }

        public class FailingService : BaseService
        {
            public override void Initialize()
            {
                // Throws before calling base.Initialize.
                throw new InvalidOperationException("cannot start");
            }
        }

        [DataContract]
        public class TestSettings
        {
            public TestSettings()
            {
                Retries = 5;
            }

            [DataMember]
            public int Retries { get; set; }

            [DataMember]
            public List<string> Names { get; set; }
        }

        public class SettingsService : ConfigurableService<TestSettings>
        {
            /// <summary>
            /// The "Settings" key is the same one the test writes and reads directly through
            /// ConfigurationService.
            /// </summary>
            public SettingsService(IConfigurationService configurationService)
                : base(configurationService, "Settings", true)
            {
            }

            public int AppliedRetries { get; private set; }

            /// <summary>
            /// Only negative values are rejected; 0 is valid, which is what the mending below
            /// relies on.
            /// </summary>
            protected override void CheckConfigurationIsValid(TestSettings configuration)
            {
                if (configuration.Retries < 0)
                {
                    throw new InvalidConfigurationException("Retries must not be negative.");
                }
            }

            /// <summary>
            /// Sets Retries to 0 and writes it back. WriteConfiguration validates again, and 0
            /// passes.
            /// </summary>
            protected override void OnInvalidConfigurationRead(TestSettings configuration, InvalidConfigurationException exception)
            {
                configuration.Retries = 0;
                WriteConfiguration(configuration);
            }

            /// <summary>
            /// Records the value that was applied so the test can see that Initialize applied the
            /// stored configuration.
            /// </summary>
            protected override void ApplyConfiguration(TestSettings oldConfiguration, TestSettings newConfiguration)
            {
                AppliedRetries = newConfiguration.Retries;
            }
        }
    }
}
