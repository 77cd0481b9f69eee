/*
 * Turns zipped driver packages into validated driver descriptions, and checks single INF files
 * against a target platform. GetDriverInfDescriptions unpacks each package into its own folder
 * under the unpacked drivers directory and keeps only INF files whose content hash was not seen
 * before. It then parses and validates each of them, writing the handled kinds of archive, parsing
 * and validation failure into the caller's per-package and per-INF results. Only INFs that pass
 * come back as descriptions. ValidateDriverForPlatform validates one INF against one platform and,
 * on success, stores that platform's driver file paths in the INF content cache.
 */
namespace Replay.Core.Implementation.BootCdBuilder.Service
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;
   using System.Linq;

   using Replay.Common.Contracts.BootCdBuilder;
   using Replay.Common.Contracts.BootCdBuilder.Exceptions;
   using Replay.Common.Contracts.Hash;
   using Replay.Common.Contracts.Utilities.Zip;
   using Replay.Common.Contracts.Win32Api;
   using Replay.Common.Implementation.DriverPackageValidation;
   using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis;
   using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;
   using Replay.Common.Implementation.Utilities;
   using Replay.Logging;

   using DriverPackageHandling.DriverPackageUnpacking;

   using InfFileDescription = Common.InfFileDescription;

   using Jobs.JobManagement;

   public class DriverPackageService : IDriverPackageService
   {
      private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

      private readonly IZipUnpacker _zipUnpacker;
      private readonly IInfFileProvider _infFileProvider;
      private readonly IDriverPackageDescriptionBuilderFactory _driverPackageDescriptionBuilderFactory;
      private readonly IRawInfFileFactory _rawInfFileFactory;
      private readonly IWorkingPathsProviderBase _workingPathsProviderBase;
      private readonly IDriverPackageValidator _driverPackageValidator;
      private readonly IInfFilesContentCacheService _infFilesContentCache;
      private readonly IHashCalculator _hashCalculator;
      private readonly IWin32 _win32;

      public DriverPackageService(
         IZipUnpacker zipUnpacker,
         IInfFileProvider infFileProvider,
         IDriverPackageDescriptionBuilderFactory driverPackageDescriptionBuilderFactory,
         IRawInfFileFactory rawInfFileFactory,
         IWorkingPathsProviderBase workingPathsProviderBase,
         IDriverPackageValidator driverPackageValidator,
         IInfFilesContentCacheService infFilesContentCache,
         IHashCalculator hashCalculator,
         IWin32 win32)
      {
         _zipUnpacker = zipUnpacker;
         _infFileProvider = infFileProvider;
         _driverPackageDescriptionBuilderFactory = driverPackageDescriptionBuilderFactory;
         _rawInfFileFactory = rawInfFileFactory;
         _workingPathsProviderBase = workingPathsProviderBase;
         _driverPackageValidator = driverPackageValidator;
         _infFilesContentCache = infFilesContentCache;
         _hashCalculator = hashCalculator;
         _win32 = win32;
      }

      [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "There is no time for such kind of refactoring")]
      public DriverDescriptionCollection GetDriverInfDescriptions(
         IEnumerable<string> packedDriverPackages,
         ICollection<DriverPackageValidationResult> packagesValidationResults)
      {
         var driverDescriptions = new DriverDescriptionCollection();

         var driverInfDescriptionPaths = GetInfFilesFromDriverPackages(packedDriverPackages, packagesValidationResults);

         foreach (var file in driverInfDescriptionPaths)
         {
            var driverDescriptionValidationResult = new DriverDescriptionValidationResult { InfDriverDescriptionPath = file.InfPath };
            // Each package path must match exactly one result, ignoring case. A package listed
            // twice, or a caller-supplied result for the same path, makes Single throw. The INF's
            // own result is attached before parsing, so it is kept whether or not the INF passes.
            var driverPackageValidationResult = packagesValidationResults.Single(
               x => x.DriverPackagePath.ToUpperInvariant() == file.PackagePath.ToUpperInvariant());

            driverPackageValidationResult.DriverDescriptionValidationResults.Add(driverDescriptionValidationResult);

            try
            {
               var driverInfo = GetInfDriverPackageDescription(file.InfPath);

               string deviceClass = driverInfo.DeviceClass;
               string deviceName = driverInfo.DeviceName;
               string deviceDate = driverInfo.DeviceDate;
               string deviceVersion = driverInfo.DeviceVersion;
               string deviceManufacturer = driverInfo.DeviceManufacturer;

               var deviceDriverDescription = new DeviceDriverDescription
               {
                  InfPath = file.InfPath,
                  DeviceClass = deviceClass,
                  DeviceName = deviceName,
                  DeviceDate = deviceDate,
                  DeviceVersion = deviceVersion,
                  DeviceManufacturer = deviceManufacturer,
                  DriverPlatforms = driverInfo.SupportedDriverPlatforms
               };

               // Validation runs against the platforms the INF itself declares, not against a
               // chosen one. The description is added only if this passes. Parse, structure and
               // validation errors mark both the INF result and its package as
               // InvalidDriverDescriptionFile, and any other exception propagates to the caller.
               _driverPackageValidator.Validate(driverInfo, deviceDriverDescription.DriverPlatforms);

               driverDescriptions.Add(deviceDriverDescription);
            }
            catch (InfParsingException ex)
            {
               driverDescriptionValidationResult.ErrorType = DriverDescriptionValidationErrorType.ParsingException;
               driverDescriptionValidationResult.ErrorDescription = ex.Message;
               driverPackageValidationResult.ErrorType = DriverPackageValidationErrorType.InvalidDriverDescriptionFile;
            }
            catch (BrokenInfStructureException ex)
            {
               driverDescriptionValidationResult.ErrorType = DriverDescriptionValidationErrorType.BrokenStructure;
               driverDescriptionValidationResult.ErrorDescription = ex.Message;
               driverPackageValidationResult.ErrorType = DriverPackageValidationErrorType.InvalidDriverDescriptionFile;
            }
            catch (DriverPackageValidationException dpe)
            {
               driverDescriptionValidationResult.ErrorType = DriverDescriptionValidationErrorType.DriverPackageValidationException;
               driverDescriptionValidationResult.ErrorDescription = dpe.Message;
               driverPackageValidationResult.ErrorType = DriverPackageValidationErrorType.InvalidDriverDescriptionFile;
            }
         }

         return driverDescriptions;
      }

      /// <summary>
      /// Parses the INF into sections, builds its description and disposes the raw file before
      /// returning; nothing is validated or cached here.
      /// </summary>
      public IInfDriverPackageDescription GetInfDriverPackageDescription(string infFilePath)
      {
         using (var rawInfFile = _rawInfFileFactory.Create(infFilePath))
         {
            var driverPackageDescriptionBuilder = _driverPackageDescriptionBuilderFactory.Create(rawInfFile.Sections, infFilePath);
            IInfDriverPackageDescription infDriverPackage = driverPackageDescriptionBuilder.BuildDriverPackageDescription();
            return infDriverPackage;
         }
      }

      /// <summary>
      /// The validator throws when the INF does not suit the platform, and in that case the cache
      /// is not written. On success the cache entry holds only that platform's driver file paths.
      /// It is keyed by the description's InfFile, not by the path passed in.
      /// </summary>
      public void ValidateDriverForPlatform(string infFilePath, PeFilePlatform driverPlatform)
      {
         using (var rawInfFile = _rawInfFileFactory.Create(infFilePath))
         {
            var driverPackageDescriptionBuilder = _driverPackageDescriptionBuilderFactory.Create(rawInfFile.Sections, infFilePath);
            IInfDriverPackageDescription infDriverPackage = driverPackageDescriptionBuilder.BuildDriverPackageDescription();

            _driverPackageValidator.Validate(infDriverPackage, new List<PeFilePlatform> { driverPlatform });
            
            var driverList = infDriverPackage.GetDriverFilesForPlatform(driverPlatform).Select(description => description.Path);
            
            _infFilesContentCache.Put(infDriverPackage.InfFile, driverList);
            _logger.Debug("File '{0}' successfully added into boot CD drivers queue", infFilePath);
         }
      }

      private IEnumerable<InfFileDescription> GetInfFilesFromDriverPackages(
         IEnumerable<string> driverPackages,
         ICollection<DriverPackageValidationResult> packagesValidationResults)
      {
         var zipContent = new List<InfFileDescription>();
         var usedUnpackedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

         foreach (var driverPackage in driverPackages)
         {
            var driverPackageValidationResult = new DriverPackageValidationResult { DriverPackagePath = driverPackage };
            packagesValidationResults.Add(driverPackageValidationResult);
            // Folders are named after the package file without its extension. A name already taken
            // in this call gets _1, _2 and so on, compared ignoring case, e.g. a\drv.zip and
            // b\DRV.zip unpack to drv and DRV_1.
            string unpackedPath = Path.Combine(
               _workingPathsProviderBase.UnpackedDriversDirectory,
               Path.GetFileNameWithoutExtension(driverPackage));
            for (int index = 1; !usedUnpackedPaths.Add(unpackedPath); index++)
            {
               unpackedPath = Path.Combine(
                  _workingPathsProviderBase.UnpackedDriversDirectory,
                  Path.GetFileNameWithoutExtension(driverPackage) + "_" + index);
            }

            // The set of used names only covers this call, so a folder left at this path from
            // earlier is deleted first, keeping stale files out of this package's INF search.
            SafeDeleteDirectory(unpackedPath);

            Directory.CreateDirectory(unpackedPath);

            try
            {
               _zipUnpacker.UnpackArchive(driverPackage, unpackedPath);

               // The query is deferred and runs while AddRange enumerates it, still inside the
               // try, and it checks against the INFs collected from earlier packages.
               var unique = GetUniqueInfFileDescriptions(driverPackage, unpackedPath, zipContent);

               zipContent.AddRange(unique);
            }
            catch (BrokenArchiveException ex)
            {
               driverPackageValidationResult.ErrorDescription = ex.Message;
               driverPackageValidationResult.ErrorType = DriverPackageValidationErrorType.BrokenDriverPackage;
               SafeDeleteDirectory(unpackedPath);
            }
            catch (ArchiveStructureException ex)
            {
               driverPackageValidationResult.ErrorDescription = ex.Message;
               driverPackageValidationResult.ErrorType = DriverPackageValidationErrorType.InvalidDriverPackage;
               SafeDeleteDirectory(unpackedPath);
            }
         }

         return zipContent;
      }

      private IEnumerable<InfFileDescription> GetUniqueInfFileDescriptions(
         string driverPackage,
         string unpackedPath,
         IEnumerable<InfFileDescription> zipContent)
      {
         // The INF files of one package are grouped by file hash, and each group becomes one
         // description carrying the group's first path. Groups whose hash, compared ordinally,
         // already belongs to a description from an earlier package are dropped. E.g. a package
         // with identical a.inf and b.inf yields one entry, and a later package holding that same
         // INF yields none.
         return
            from infFile in _infFileProvider.GetInfFiles(unpackedPath)
            select new { infFile, infHash = _hashCalculator.ComputeHashForFile(infFile) }
            into a
            group a.infFile by a.infHash
            into g
            where zipContent.All(description => !description.InfHash.Equals(g.Key, StringComparison.Ordinal))
            select new InfFileDescription
            {
               InfPath = g.First(),
               PackagePath = driverPackage,
               ExtractedPath = unpackedPath,
               InfHash = g.Key,
            };
      }

      private void SafeDeleteDirectory(string directoryName)
      {
         // Does nothing for a missing folder, so it can run both before unpacking and after a
         // failed unpack.
         if (Directory.Exists(directoryName))
         {
            var directoryHelper = new DirectoryHelper(_win32);
            directoryHelper.RemoveDirectory(directoryName);
         }
      }
   }
}
