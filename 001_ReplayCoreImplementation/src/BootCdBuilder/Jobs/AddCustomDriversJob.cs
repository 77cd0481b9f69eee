/*
 * Injects custom drivers into a Windows PE image as a cancelable child step of a boot CD build.
 * The requested INF paths are first checked by DriverPackageService.ValidateDriverForPlatform
 * against the platform of the chosen PE type. Packages that fail that check are logged and
 * skipped, while any other error stops the job before anything is injected. The tool at
 * PeImageToolPath then runs once for each remaining INF and is waited on, and each driver file the
 * INF content cache lists for that INF is reported as injected. Status goes to the parent job's
 * StatusWriter, and progress rises in equal whole-number steps to a final 100.
 */
namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.Globalization;
   using System.Linq;

   using Replay.Common.Contracts.BootCdBuilder.Exceptions;
   using Replay.Common.Contracts.Utilities.ProcessRunner;
   using Replay.Core.Contracts.BackgroundJobs;
   using Replay.Core.Contracts.BootCdBuilder;
   using Replay.Core.Contracts.BootCdBuilder.Jobs;
   using Replay.Core.Contracts.Utilities;
   using Replay.Core.Implementation.BackgroundJobs;

   using Replay.Logging;

   using JobManagement;
   using Service;

   using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;

   [BackgroundJobStaticInfo(
           BackgroundJobType.AddDriversJob,
           JobKind = BackgroundJobKind.Atomic,
           IsCancelable = true,
           JobProgressUnitName = "percent")]
   public sealed class AddCustomDriversJob : ChildBackgroundJob, IAddCustomDriversJob
   {
      public AddCustomDriversJob(AddCustomDriversJobRequest request)
          : base(request)
      {
         Summary = request.Summary;
      }

      public new AddCustomDriversJobRequest Request
      {
         get
         {
            return (AddCustomDriversJobRequest)base.Request;
         }
      }

      public new IBootCdBuilderJob ParentJob
      {
         get
         {
            return (IBootCdBuilderJob)base.ParentJob;
         }
      }

      protected override Action JobActionInternal
      {
         get
         {
            return AddCustomDriversTask;
         }
      }

      [ExternalDependency]
      public IProcessRunnerFactory ProcessRunnerFactory { get; set; }

      [ExternalDependency]
      public IInfFilesContentCacheService InfFilesContentCacheService { get; set; }

      [ExternalDependency]
      public IDriverPackageService DriverPackageService { get; set; }

      protected override void InitializeJobInternal()
      {
      }

      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
      }

      /// <summary>
      /// Backslash-escapes double quotes so a value cannot end its quoted argument early, e.g. a"b
      /// becomes a\"b; null passes through, and string.Format then renders it as empty.
      /// </summary>
      private static string EscapeQuotes(string value)
      {
         return value == null ? null : value.Replace("\"", "\\\"");
      }

      private void AddCustomDriversTask()
      {
         // With no requested INF paths the job ends before writing any status or progress.
         if (!Request.InfPaths.Any())
         {
            return;
         }

         ParentJob.StatusWriter.WriteStatus(BootCdBuilderLocalization.AddingCustomDrivers);

         var validDriverInfoPaths = GetValidDriverInfoPathsForWinPe(Request.InfPaths, Request.WindowsPeType);

         if (!validDriverInfoPaths.Any())
         {
            return;
         }

         ulong amountOfCompletedWork = 0;
         // This is integer division, so the steps can fall short of 100: three INFs give 33 each
         // (33, 66, 99) and seven give 14 (ending at 98). The final assignment below lifts either
         // to 100, while more than 100 INFs give 0 per step.
         var oneInfFileProgressRatio = 100 / (ulong)validDriverInfoPaths.Count();

         foreach (var driverPathInfo in validDriverInfoPaths)
         {
            // Checked before each tool run, so cancellation takes effect between INFs; Wait also
            // receives the token.
            CancellationToken.ThrowIfCancellationRequested();
            // Yields e.g. /inf:"C:\d\net.inf" "<ObnoriaPath>" /quiet, with both paths quoted so
            // spaces in them survive.
            string arguments = string.Format(CultureInfo.InvariantCulture, "/inf:\"{0}\" \"{1}\" /quiet", EscapeQuotes(driverPathInfo), EscapeQuotes(Request.ObnoriaPath));

            var processStartInfo = new ProcessStartInfo(Request.PeImageToolPath)
            {
               Arguments = arguments,
               CreateNoWindow = true
            };

            ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.RunningProcessWithArguments, Request.PeImageToolPath, arguments));

            using (var addDriverProcessRunner = ProcessRunnerFactory.Create(processStartInfo, ParentJob.StatusWriter, false))
            {
               // Any exception from starting or waiting, whatever its kind, is reported with the
               // failing INF and rethrown. The remaining INFs are then not processed, though the
               // using block still disposes the runner.
               try
               {
                  addDriverProcessRunner.Start();
                  addDriverProcessRunner.Wait(CancellationToken);
               }
               catch (Exception)
               {
                  ParentJob.StatusWriter.WriteErrorStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.CustomDriverInjectionFailed, driverPathInfo));
                  throw;
               }

               // A null list from the cache means no per-driver success lines, but the INF still
               // counts toward progress.
               var driversList = InfFilesContentCacheService.GetDriverPathsFor(driverPathInfo);

               if (driversList != null)
               {
                  foreach (var driver in driversList)
                  {
                     ParentJob.StatusWriter.WriteStatus(SafeFormatter.Format(BootCdBuilderLocalization.Culture, BootCdBuilderLocalization.CustomDriverInjectionSucceeded, driver));
                  }
               }
            }

            amountOfCompletedWork += oneInfFileProgressRatio;
            Progress = amountOfCompletedWork;
         }

         Progress = 100;
      }

      /// <summary>
      /// Returns the INF paths that pass validation for the PE type's platform. A
      /// DriverPackageValidationException only logs a warning and skips the path, while any other
      /// exception is logged as an error and rethrown. Duplicates are validated each time they
      /// appear but returned once, compared as exact strings.
      /// </summary>
      private IList<string> GetValidDriverInfoPathsForWinPe(IEnumerable<string> infoPaths, WindowsPeType windowsPeType)
      {
         var validDriverInfoPaths = new List<string>();

         foreach (string infoPath in infoPaths)
         {
            try
            {
               DriverPackageService.ValidateDriverForPlatform(infoPath, windowsPeType.ExtractPlatform());
               validDriverInfoPaths.Add(infoPath);
            }
            catch (DriverPackageValidationException dpe)
            {
               // The INF is parsed again here to name the device in the warning; if that parsing
               // throws, the exception leaves this catch and stops the job.
               var driverPackage = DriverPackageService.GetInfDriverPackageDescription(infoPath);

               string message = string.Format(
                  CultureInfo.InvariantCulture,
                  "The driver (Device name: {0}, Device version: {1}, Driver platform(s): {2}, Device class: {3}) hasn't " +
                  "been injected into the boot CD. Selected Windows platform is {4}",
                  driverPackage.DeviceName,
                  driverPackage.DeviceVersion,
                  string.Join(", ", driverPackage.SupportedDriverPlatforms),
                  driverPackage.DeviceClass,
                  Request.WindowsPeType.ExtractPlatform());

               Logger.WarnException(dpe, message);
            }
            catch (Exception ex)
            {
               string message = string.Format(
                  CultureInfo.InvariantCulture,
                  "Unable to process driver for given inf file path: {0}. Selected Windows platform is {1}",
                  infoPath,
                  Request.WindowsPeType.ExtractPlatform());

               Logger.ErrorException(ex, message);
               throw;
            }
         }

         return validDriverInfoPaths.Distinct().ToList();
      }
   }
}
