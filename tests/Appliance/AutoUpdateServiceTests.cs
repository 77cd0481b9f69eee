/*
 * Tests AutoUpdateService built on fakes and a real configuration store in a temporary folder.
 * CreateService wires in the manifest resolver, license service and event generator fakes kept in
 * fields. Each test sets their results before creating the service and can read their recorded
 * calls afterwards. The patch detector returns the _patches collection, which a test fills before
 * Initialize reads it, and each test disposes the service after its checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.AutomaticUpdate;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Implementation;
using Replay.Core.Implementation.AutomaticUpdate;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public sealed class AutoUpdateServiceTests : IDisposable
    {
        /// <summary>
        /// A temp folder for each instance, used by the configuration store; Dispose deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-autoupdate-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IManifestResolver> _manifestResolver = new Fake<IManifestResolver>();
        private readonly Fake<ILicenseService> _licenseService = new Fake<ILicenseService>();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        /// <summary>
        /// Returned by the patch detector fake as the installed patches, so it must be filled
        /// before the service reads it.
        /// </summary>
        private readonly PatchCollection _patches = new PatchCollection();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private AutoUpdateService CreateService()
        {
            var patchDetector = new Fake<IPatchDetector>().Returns("GetInstalledPatches", _patches);
            var jobsProvider = new Fake<IBackgroundJobsProvider>().Returns("GetRunningJobs", new AutoUpdateJob[0]);
            var localization = new Fake<ILocalizationService>().Returns("get_CurrentCulture", CultureInfo.GetCultureInfo("en-US"));
            // Gives the beautifier an empty text for any exception the service formats.
            var beautifier = new Fake<IExceptionBeautifier>().Returns("PrettyPrintException", new ExceptionText());
            return new AutoUpdateService(
                new ConfigurationService(_folder),
                new Fake<INightlyJobsService>().Object,
                _manifestResolver.Object,
                new Fake<IBackgroundJobService>().Object,
                _eventGenerator.Object,
                patchDetector.Object,
                beautifier.Object,
                jobsProvider.Object,
                localization.Object,
                new Fake<IRemoteCoresStorage>().Object,
                _licenseService.Object);
        }

        [Fact]
        public void ManualCheckWithoutPrivacyConsentIsRefusedAndAsksNoServer()
        {
            // Without privacy consent, a manual check must throw and never ask the resolver for a
            // manifest.
            _licenseService.Returns("GetPrivacyPolicy", PrivacyPolicy.NotAccepted);
            using (var service = CreateService())
            {
                service.Initialize();

                Assert.Throws<PrivacyPolicyNotAcceptedException>(() => service.CheckUpdates());
                // The resolver fake records call names, so a missing GetManifest shows no server
                // was contacted.
                Assert.DoesNotContain("GetManifest", _manifestResolver.Calls);
            }
        }

        [Fact]
        public void InstalledExperimentalPatchTheReleaseDoesNotTakeInBlocksTheUpdate()
        {
            // Two installed experimental patches, each with one defect id.
            var experimental = new Patch { Name = "EXP-1", PatchType = PatchType.Experimental };
            experimental.DefectIds.Add("D-7");
            var taken = new Patch { Name = "EXP-2", PatchType = PatchType.Experimental };
            taken.DefectIds.Add("D-8");
            _patches.Add(experimental);
            _patches.Add(taken);
            var fixes = new UpdateFixedIssues();
            // The release lists "exp-2" in lower case, and EXP-2 is still counted as taken, so
            // patch names match without regard to case.
            fixes.ExperimentalPatches.Add("exp-2");
            using (var service = CreateService())
            {
                service.Initialize();
                // The installed patches are read by the initialization task; HasUpdates waits for it.
                Assert.False(service.HasUpdates);
                service.CheckUpdatesInternal(true);

                // Only the defect of the untaken patch remains; D-8 belongs to a patch the release
                // takes.
                Assert.Equal(new[] { "D-7" }, service.FindNotFixedDefectIds(fixes).ToArray());
                Assert.Equal(new[] { "EXP-1" }, service.FindNotFixedExperimentalPatches(fixes).ToArray());
            }
        }

        [Fact]
        public void IncompleteManifestIsAnErrorAndKeepsNoUpdate()
        {
            _licenseService.Returns("GetPrivacyPolicy", PrivacyPolicy.Accepted);
            // A manifest with no version and no download link.
            _manifestResolver.Returns("GetManifest", new UpdateManifest());
            using (var service = CreateService())
            {
                service.Initialize();

                // An incomplete manifest makes the check throw AutoUpdateException, and HasUpdates
                // stays false afterwards.
                Assert.Throws<AutoUpdateException>(() => service.CheckUpdates());
                Assert.False(service.HasUpdates);
            }
        }

        [Fact]
        public void FoundNewerUpdateIsKeptAndReported()
        {
            _licenseService.Returns("GetPrivacyPolicy", PrivacyPolicy.Accepted);
            var installed = UpdateManifest.GetInstalledVersion();
            // One major above the installed version, so it is newer whatever build is installed;
            // .invalid is a reserved top-level domain, so the link can't resolve.
            _manifestResolver.Returns("GetManifest", new UpdateManifest
            {
                Version = new ProductVersion(new Version(installed.Major + 1, 0, 0, 0).ToString()),
                DownloadLink = "http://updates.invalid/CoreInstaller.exe"
            });
            using (var service = CreateService())
            {
                service.Initialize();

                // CheckUpdates returns true when it finds a newer version, and HasUpdates keeps
                // that result.
                Assert.True(service.CheckUpdates());
                Assert.True(service.HasUpdates);
            }
        }
    }
}
