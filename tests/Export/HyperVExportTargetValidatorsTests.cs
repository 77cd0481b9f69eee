/*
 * Tests of the Hyper-V host validators run against FakeWmiWrapper. Its Services and Disks
 * dictionaries hold what the host reports, and its ConnectError makes connecting fail. The
 * installed, service-state and credentials validators take the shared credential and the wrapper.
 * The path validator takes the wrapper and a target path. Validate either returns or throws:
 * HyperVException for host checks, ExportException for path checks.
 */
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Core.Contracts.Export;
using Replay.Core.Implementation.Export.Validation.HyperV;
using Xunit;

namespace Replay.Core.Tests.Export
{
    /// <summary>
    /// The checks of a Hyper-V host before an export to it (validate export targets).
    /// </summary>
    public class HyperVExportTargetValidatorsTests
    {
        /// <summary>
        /// The credentials test reads hv01 back from the wrapper's HostName, so the validators
        /// connect to the host named here.
        /// </summary>
        private static readonly HyperVCredential Credential = new HyperVCredential { HostName = "hv01", UserName = "admin", PasswordDecrypted = "secret" };

        [Fact]
        public void HostWithRunningHyperVPassesTheInstalledAndServiceChecks()
        {
            var host = new FakeWmiWrapper();
            // The vmms entry is both Running and Started, which satisfies the installed check and
            // the service-state check at once.
            host.Services["vmms"] = new ServiceInfo { Name = "vmms", State = State.Running, Started = true };

            new HyperVIsInstalledValidator(Credential, host).Validate();
            new HyperVServiceStateValidator(Credential, host).Validate();
            // With no ConnectError set, connecting succeeds and the credentials check passes.
            new HyperVCredentialsValidator(Credential, host).Validate();
        }

        [Fact]
        public void RefusedConnectionIsReportedAsWrongCredentialsWithTheWmiErrorInside()
        {
            var refused = new WmiException("Access denied");
            var host = new FakeWmiWrapper { ConnectError = refused };

            var exception = Assert.Throws<HyperVException>(() => new HyperVCredentialsValidator(Credential, host).Validate());

            // The WMI error is wrapped as the inner exception of a HyperVException, not rethrown
            // as it is.
            Assert.Same(refused, exception.InnerException);
            Assert.Equal("hv01", host.HostName);
        }

        [Fact]
        public void HostWithoutTheVirtualMachineManagementServiceHasNoHyperV()
        {
            var host = new FakeWmiWrapper();

            var exception = Assert.Throws<HyperVException>(() => new HyperVIsInstalledValidator(Credential, host).Validate());

            // A missing vmms service is reported on its own, with no wrapped WMI error inside.
            Assert.Null(exception.InnerException);
        }

        /// <summary>
        /// Each row breaks one condition: Stopped, Running but not Started, or Started but Paused.
        /// So passing needs both State Running and Started true.
        /// </summary>
        [Theory]
        [InlineData(State.Stopped, false)]
        [InlineData(State.Running, false)]
        [InlineData(State.Paused, true)]
        public void HyperVServiceThatDoesNotRunFailsWithTheHostName(State state, bool started)
        {
            var host = new FakeWmiWrapper();
            host.Services["vmms"] = new ServiceInfo { Name = "vmms", State = state, Started = started };

            var exception = Assert.Throws<HyperVException>(() => new HyperVServiceStateValidator(Credential, host).Validate());

            // The failure message carries the host name from the credential.
            Assert.Contains("hv01", exception.Message);
        }

        [Fact]
        public void ExportToAFixedDiskIsAllowed()
        {
            var host = new FakeWmiWrapper();
            // D: is a fixed drive with fixed media, and the path D:\VMs is matched to it by its
            // drive.
            host.Disks["D:"] = new LogicalDiskInfo { Name = "D:", DriveType = DriveType.Fixed, MediaType = MediaType.FixedMedia };

            new HyperVPathAvailabilityValidator(host, @"D:\VMs").Validate();
        }

        /// <summary>
        /// CD-ROM, removable floppy and unknown drives are each refused whatever their media type.
        /// </summary>
        [Theory]
        [InlineData(DriveType.CdRom, MediaType.RemovableMedia)]
        [InlineData(DriveType.Removable, MediaType.F3_1Pt44_512)]
        [InlineData(DriveType.Unknown, MediaType.Unknown)]
        public void ExportToACdRomFloppyOrUnknownDriveIsRefused(DriveType driveType, MediaType mediaType)
        {
            var host = new FakeWmiWrapper();
            host.Disks["E:"] = new LogicalDiskInfo { Name = "E:", DriveType = driveType, MediaType = mediaType };

            Assert.Throws<ExportException>(() => new HyperVPathAvailabilityValidator(host, @"E:\VMs").Validate());
        }

        [Fact]
        public void ExportToADriveTheHostDoesNotHaveIsRefused()
        {
            // The wrapper has no disks, so Q: is not found and the export is refused.
            Assert.Throws<ExportException>(() => new HyperVPathAvailabilityValidator(new FakeWmiWrapper(), @"Q:\VMs").Validate());
        }
    }
}
