/*
 * Drives the driver package service with its real unpacker, INF parser, validator, hash calculator
 * and content cache, faking only the working-paths provider and Win32 access.
 * GetDriverInfDescriptions unpacks each zip, reads its INF into device descriptions and adds one
 * validation result per package to the caller's list, in input order. ValidateDriverForPlatform
 * then checks one INF against one platform and leaves the files it needs in the shared cache.
 * Package builds the zip archives the tests pass in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.Contracts.BootCdBuilder.Exceptions;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.DriverPackageValidation;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis;
using Replay.Common.Implementation.Hash;
using Replay.Common.Implementation.Utilities.Zip;
using Replay.Core.Implementation.BootCdBuilder.DriverPackageHandling.DriverPackageUnpacking;
using Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement;
using Replay.Core.Implementation.BootCdBuilder.Service;
using Xunit;

namespace Replay.Core.Tests.Appliance
{
    public class DriverPackageServiceTests : IDisposable
    {
        /// <summary>
        /// A small INF in which the 64-bit install copies e1x64.sys through a file list and the
        /// 32-bit install names e1x86.sys directly. SourceDisksNames puts disk 1 under \drivers and
        /// SourceDisksFiles adds \x86 or \x64, so the binaries must sit at drivers/x86 and
        /// drivers/x64 in the package. The device description holds a semicolon inside quotes,
        /// which must not be read as the start of a comment.
        /// </summary>
        private const string NetInf = @"; a network driver
[Version]
Signature   = ""$Windows NT$""
Class       = Net
Provider    = %Mfg%
DriverVer   = 03/15/2024,1.2.3.4
CatalogFile = net.cat

[Manufacturer]
%Mfg% = Models, NTamd64, NTx86

[Models.NTamd64]
%Dev.Desc% = Dev.Install, PCI\VEN_8086&DEV_10D3

[Models.NTx86]
%Dev.Desc% = Dev.Install, PCI\VEN_8086&DEV_10D3

[Dev.Install.NTamd64]
CopyFiles = Dev.Files.amd64

[Dev.Install.NTx86]
CopyFiles = @e1x86.sys

[Dev.Files.amd64]
e1x64.sys,,,2

[SourceDisksNames]
1 = %Disk%,,,\drivers

[SourceDisksFiles]
e1x86.sys = 1,\x86
e1x64.sys = 1,\x64

[Strings]
Mfg      = ""Example Networks""
Dev.Desc = ""Example Gigabit Adapter; rev. 2""
Disk     = ""Driver disk""
";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p11-drv-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept as a field so tests can read back which files validation recorded for an INF.
        /// </summary>
        private readonly InfFilesContentCacheService _cache = new InfFilesContentCacheService();
        private readonly DriverPackageService _service;

        public DriverPackageServiceTests()
        {
            Directory.CreateDirectory(_folder);
            // Unpacked packages go under the test folder, so Dispose removes them along with
            // everything else.
            var paths = new Fake<IWorkingPathsProviderBase>().Returns("get_UnpackedDriversDirectory", Path.Combine(_folder, "unpacked"));
            _service = new DriverPackageService(
                new ZipUnpacker(),
                new InfFileProvider(),
                new DriverPackageDescriptionBuilderFactory(),
                new RawInfFileFactory(),
                paths.Object,
                new DriverPackageValidator(),
                _cache,
                new Md5HashCalculator(),
                new Fake<IWin32>().Object);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void APackageIsUnpackedAndItsInfDescribesTheDeviceAndPlatforms()
        {
            var package = Package("net.zip", NetInf, "drivers/x64/e1x64.sys", "drivers/x86/e1x86.sys", "net.cat");
            var results = new List<DriverPackageValidationResult>();

            var descriptions = _service.GetDriverInfDescriptions(new[] { package }, results);

            var device = Assert.Single(descriptions);
            Assert.Equal("Net", device.DeviceClass);
            Assert.Equal("Example Gigabit Adapter; rev. 2", device.DeviceName);
            Assert.Equal("Example Networks", device.DeviceManufacturer);
            Assert.Equal("03/15/2024", device.DeviceDate);
            Assert.Equal("1.2.3.4", device.DeviceVersion);
            // The two Models decorations give two platforms. Sorting by enum value makes the
            // comparison independent of the order the service returns them in.
            Assert.Equal(new[] { PeFilePlatform.Amd64, PeFilePlatform.I386 }, device.DriverPlatforms.OrderByDescending(x => (int)x).ToArray());
            // One package with one INF gives one result, which holds one description result with
            // no error.
            Assert.Null(Assert.Single(Assert.Single(results).DriverDescriptionValidationResults).ErrorDescription);

            _service.ValidateDriverForPlatform(device.InfPath, PeFilePlatform.Amd64);

            // After validation for Amd64, the cache lists the catalog first and then only the
            // 64-bit binary, compared by file name.
            var files = _cache.GetDriverPathsFor(device.InfPath).Select(Path.GetFileName);
            Assert.Equal(new[] { "net.cat", "e1x64.sys" }, files);
        }

        [Fact]
        public void ADriverWithoutTheTargetPlatformIsRefused()
        {
            var inf = Path.Combine(_folder, "x86only.inf");
            // This INF is written loose as UTF-16 text rather than zipped, with only the x86
            // binary present, and its Models line now declares only the NTx86 decoration.
            File.WriteAllText(inf, NetInf.Replace("Models, NTamd64, NTx86", "Models, NTx86"), System.Text.Encoding.Unicode);
            File.WriteAllText(Path.Combine(_folder, "net.cat"), string.Empty);
            Directory.CreateDirectory(Path.Combine(_folder, "drivers", "x86"));
            File.WriteAllText(Path.Combine(_folder, "drivers", "x86", "e1x86.sys"), string.Empty);

            Assert.Throws<DriverPackageValidationException>(() => _service.ValidateDriverForPlatform(inf, PeFilePlatform.Amd64));
            _service.ValidateDriverForPlatform(inf, PeFilePlatform.I386);
        }

        [Fact]
        public void ADamagedArchiveABrokenInfAndAMissingFileAreReportedPerPackage()
        {
            var damaged = Path.Combine(_folder, "damaged.zip");
            File.WriteAllText(damaged, "not a zip");
            // Four failures, one per package: an archive that cannot be opened, a string left
            // unquoted at its end, a missing 64-bit install section, and a missing 64-bit binary.
            // Results follow input order. The damaged archive fails at package level, while the
            // others are marked as invalid description files carrying the specific errors checked
            // below.
            var unquoted = Package("unquoted.zip", NetInf.Replace("\"Example Networks\"", "\"Example Networks"));
            var noInstall = Package("noinstall.zip", NetInf.Replace("[Dev.Install.NTamd64]", "[Other]"), "drivers/x86/e1x86.sys", "net.cat");
            var noFile = Package("nofile.zip", NetInf, "drivers/x86/e1x86.sys", "net.cat");
            var results = new List<DriverPackageValidationResult>();

            var descriptions = _service.GetDriverInfDescriptions(new[] { damaged, unquoted, noInstall, noFile }, results);

            Assert.Empty(descriptions);
            Assert.Equal(DriverPackageValidationErrorType.BrokenDriverPackage, results[0].ErrorType);
            Assert.Equal(DriverDescriptionValidationErrorType.ParsingException, results[1].DriverDescriptionValidationResults.Single().ErrorType);
            Assert.Equal(DriverDescriptionValidationErrorType.BrokenStructure, results[2].DriverDescriptionValidationResults.Single().ErrorType);
            Assert.Equal(DriverDescriptionValidationErrorType.DriverPackageValidationException, results[3].DriverDescriptionValidationResults.Single().ErrorType);
            Assert.All(results.Skip(1), x => Assert.Equal(DriverPackageValidationErrorType.InvalidDriverDescriptionFile, x.ErrorType));
        }

        [Fact]
        public void PackagesOfTheSameNameFromTwoFoldersAreEachDescribed()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "a"));
            Directory.CreateDirectory(Path.Combine(_folder, "b"));
            // The two packages share an archive name in folders a and b and differ only in the
            // DriverVer version. Both descriptions come back, in input order.
            var first = Package(Path.Combine("a", "net.zip"), NetInf, "drivers/x64/e1x64.sys", "drivers/x86/e1x86.sys", "net.cat");
            var second = Package(Path.Combine("b", "net.zip"), NetInf.Replace("1.2.3.4", "1.2.3.5"), "drivers/x64/e1x64.sys", "drivers/x86/e1x86.sys", "net.cat");

            var descriptions = _service.GetDriverInfDescriptions(new[] { first, second }, new List<DriverPackageValidationResult>());

            Assert.Equal(new[] { "1.2.3.4", "1.2.3.5" }, descriptions.Select(x => x.DeviceVersion));
        }

        private string Package(string name, string inf, params string[] files)
        {
            var path = Path.Combine(_folder, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("net.inf").Open()))
                {
                    writer.Write(inf);
                }

                foreach (var file in files)
                {
                    // Each extra entry is created empty. The forward-slash names give the archive
                    // its folder layout.
                    zip.CreateEntry(file).Open().Dispose();
                }
            }

            return path;
        }
    }
}
