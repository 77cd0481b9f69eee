/*
 * Builds a bootable Windows PE ISO as a parent background job that runs a fixed sequence of child
 * jobs. InitializeJobInternal creates the status writer and the working-paths provider from the
 * request, and every Create method reads its tool and directory paths from that provider, so
 * initialization has to happen before BootCdBuilderTask runs. The task fixes the output file
 * extensions and creates their folders. It then queues the child jobs through
 * BackgroundJobInstanceBuilder and AddChildJob, and starts and waits on each one in turn. After a
 * successful run the continuation records the ISO in the ISO database, and Dispose releases the
 * status writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.BootCdBuilder;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BootCdBuilder;
using Replay.Core.Contracts.BootCdBuilder.Jobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BootCdBuilder.IsoDatabaseManagement;
using Replay.Core.Implementation.BootCdBuilder.Jobs.JobManagement;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.BootCdBuilder.Jobs
{
    /// <summary>
    /// Registered as the CreateBootCd job type and marked cancelable, with progress measured in
    /// percent, which is why the task ends by setting Progress to 100.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.CreateBootCd, IsCancelable = true, JobKind = default(BackgroundJobKind), JobProgressUnitName = "percent")]
    public sealed class BootCdBuilderJob : ParentBackgroundJob, IBootCdBuilderJob
    {
        /// <summary>
        ///   Creates new boot cd builder job for the given request
        /// </summary>
        /// <param name="request">The boot cd builder request</param>
        public BootCdBuilderJob(BootCdBuilderRequest request) : base(request)
        {
            // The summary takes three format arguments in this order: the localized Windows PE
            // type, the enabled or disabled UltraVNC text chosen from NeedAddUltraVnc, and the
            // enabled or disabled external tools text chosen from NeedAddExternalTools. It is set
            // once here, so changing those request flags later does not change it.
            Summary = SafeFormatter.Format(
                BootCdBuilderLocalization.Culture,
                BootCdBuilderLocalization.BuildingISOImage,
                request.BuilderParams.WindowsPeType.ToLocalizedString(),
                request.NeedAddUltraVnc
                    ? BootCdBuilderLocalization.BuildingISOImage_EnabledVns
                    : BootCdBuilderLocalization.BuildingISOImage_DisabledVns,
                request.NeedAddExternalTools
                    ? BootCdBuilderLocalization.BuildingISOImage_EnabledExternalTools
                    : BootCdBuilderLocalization.BuildingISOImage_DisabledExternalTools);
            // Phase shows an ellipsis until BootCdBuilderTask replaces it with the child-job
            // creation phase.
            Phase = BootCdBuilderLocalization.Ellipsis;
        }

        #region IBootCdBuilderJob Members
        /// <value><see cref="IBootCdBuilderJob.Request"/></value>
        public new BootCdBuilderRequest Request { get { return (BootCdBuilderRequest)base.Request; } }
        /// <value><see cref="IBootCdBuilderJob.WorkingPathsProviderFactory"/></value>
        [ExternalDependency]
        public IWorkingPathsProviderFactory WorkingPathsProviderFactory { get; set; }
        /// <value><see cref="IBootCdBuilderJob.BackgroundJobInstanceBuilder"/></value>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }
        /// <value><see cref="IBootCdBuilderJob.IOFacade"/></value>
        [ExternalDependency]
        public IIOFacade IOFacade { get; set; }
        /// <value><see cref="IBootCdBuilderJob.StatusWriterFactory"/></value>
        [ExternalDependency]
        public IStatusWriterFactory StatusWriterFactory { get; set; }
        /// <value><see cref="IBootCdBuilderJob.IsoDatabaseManager"/></value>
        [ExternalDependency]
        public IIsoDatabaseManager IsoDatabaseManager { get; set; }
        /// <value><see cref="IBootCdBuilderJob.StatusWriter"/></value>
        public IStatusWriter StatusWriter { get; private set; }
        /// <value><see cref="IBootCdBuilderJob.WorkingPathsProvider"/></value>
        public IWorkingPathsProvider WorkingPathsProvider { get; private set; }
        /// <value><see cref="BackgroundJobBase.ReportingComponent"/></value>
        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // A new reporting component is built on every read of this property rather than
                // cached, with this job passed to the factory as its owner.
                return ReportingComponentsFactory.CreateBootCdBuilderJobReportingComponent(this);
            }
        }
        #endregion

        #region BackgroundJobBase Members
        /// <value><see cref="BackgroundJobBase.JobActionInternal"/></value>
        protected override Action JobActionInternal { get { return BootCdBuilderTask; } }
        #endregion
        #region ParentBackgroundJob Members
        /// <see cref="ParentBackgroundJob.InitializeJobInternal"/>
        protected override void InitializeJobInternal()
        {
            // Both objects are kept on the job because BootCdBuilderTask writes status through
            // StatusWriter and every Create method reads paths from WorkingPathsProvider. The
            // provider is chosen by Windows PE type, and CreateIsoJob later checks whether it is
            // the Windows 10 x64 variant.
            StatusWriter = StatusWriterFactory.Create(Request.BuilderParams.OutputLogFile);
            WorkingPathsProvider = WorkingPathsProviderFactory.Create(Request.BuilderParams.WindowsPeType);
        }
        /// <see cref="ParentBackgroundJob.JobTaskContinuation"/>
        /// <remarks>I'm not sure that this error is worth failing the builder job</remarks>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I'm not sure that this error is worth failing the builder job")]
        protected override void JobTaskContinuation(Task antecedent)
        {
            // The base continuation runs first so that Status reflects the outcome of the job task
            // before it is tested.
            base.JobTaskContinuation(antecedent);
            // Failed or cancelled builds are not recorded. The paths passed below are the ones
            // BootCdBuilderTask wrote back into the request, so they already carry the .iso and
            // .log extensions.
            if (Status == JobStatus.Succeded)
            {
                try
                {
                    IsoDatabaseManager.AddNewIsoEntry(
                        Request.BuilderParams.OutputIsoFile,
                        Request.BuilderParams.OutputLogFile,
                        Request.BuilderParams.WindowsPeType);
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so a failure to record the ISO
                    // leaves the job in its succeeded state.
                    Logger.ErrorException(ex, "An attempt to add new iso to database manager has failed");
                }
            }
        }
        /// <see cref="BackgroundJobBase.Dispose(bool)"/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Managed cleanup runs only on explicit disposal; StatusWriter is then set to null so
            // a second Dispose call skips it.
            if (!disposing) return;

            if (StatusWriter != null)
            {
                StatusWriter.Dispose();
                StatusWriter = null;
            }
        }
        #endregion

        private void BootCdBuilderTask()
        {
            // Checking here, before any file-system work, means a job cancelled while queued
            // creates no directories.
            CancellationToken.ThrowIfCancellationRequested();

            // The corrected path is written back into the request, so the ISO job, the cleanup job
            // and the database entry in the continuation all use it.
            Request.BuilderParams.OutputIsoFile = EnsureExtensionIsCorrect(Request.BuilderParams.OutputIsoFile, ".iso");
            // Folders for the ISO and the log are created here, before any child job runs.
            EnsureDirectoryExists(IOFacade.Path.GetDirectoryName(Request.BuilderParams.OutputIsoFile));
            Request.BuilderParams.OutputLogFile = EnsureExtensionIsCorrect(Request.BuilderParams.OutputLogFile, ".log");
            EnsureDirectoryExists(IOFacade.Path.GetDirectoryName(Request.BuilderParams.OutputLogFile));

            Phase = BootCdBuilderLocalization.CreateChildJobsPhase;
            // The started status is written before the child jobs are created, so it reaches the
            // log even if creating a child job throws.
            StatusWriter.WriteStatus(BootCdBuilderLocalization.JobStatusStarted);
            // Child jobs are only registered at this point; none of them runs until the loop below
            // starts it.
            CreateChildJobs();
            try
            {
                // Children run strictly one at a time in the order CreateChildJobs added them:
                // each is started and waited on before the next begins. Cancellation is checked
                // only between children, so this loop does not interrupt a child that is already
                // running.
                foreach (var job in ChildJobs)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // Phase mirrors the summary of the child currently running.
                    Phase = job.Summary;
                    job.StartJob();
                    job.Wait();
                }
            }
            catch (Exception)
            {
                // Any exception lands here, including the OperationCanceledException from the
                // cancellation check above. The job cancels itself so the children not yet run are
                // cleaned up, and the bare throw passes the original exception and stack trace on
                // to the caller.
                Logger.Error("Boot cd builder job has failed due to an error. Some of the child jobs have not been run yet. Cleaning them up");
                Cancel();
                throw;
            }
            // Reached only when every child finished without throwing; Phase is cleared and
            // progress is set to 100 percent.
            Phase = string.Empty;
            Progress = 100;
        }

        /// <summary>
        /// The order here is the execution order. Expand creates UnpackedObnoriaDirectory, which later
        /// jobs write into. The network settings file is written before the export step that reads
        /// it. Drivers are added before packing, packing runs before the ISO is built, and cleanup
        /// runs last.
        /// </summary>
        private void CreateChildJobs()
        {
            // With neither option enabled this queues 17 child jobs: expand, eight copies, network
            // settings file, two registry exports, custom drivers, pack, nested drivers, ISO and
            // cleanup. UltraVNC adds one copy and one configuration job, and external tools add
            // three copies, for at most 22.
            CreateExpandObnoriaImageJob();
            CreateCopyFilesJobs();
            CreateNetworkSettingsRegistryFileJob();
            CreateExportRegistryKeyJobs();
            // The UltraVNC configuration job is added under the same flag that makes
            // CreateCopyFilesJobs copy the UltraVNC files.
            if (Request.NeedAddUltraVnc)
            {
                CreateAddUltraVncJob();
            }
            CreateAddCustomDriversJob();
            CreatePackObnoriaImageJob();
            CreateCopyNestedDriversJob();
            CreateIsoJob();
            CreateDeleteFilesJob();
        }

        private void CreateDeleteFilesJob()
        {
            // Cleanup targets the working temporary directory and passes the output ISO path as
            // the related boot CD. It is queued last, so every earlier step has finished with the
            // temporary files before it runs.
            var deleteBootCdFilesJobRequest = new DeleteBootCdTemporaryFilesJobRequest
            {
                ParentBackgroundJob = this,
                PathToCleanUp = WorkingPathsProvider.TempDirectory,
                RelatedBootCd = Request.BuilderParams.OutputIsoFile,
                TemporaryDirectoryNameTemplate = WorkingPathsProvider.TempDirectory,
                Summary = BootCdBuilderLocalization.RemovingTemporaryFiles
            };

            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(deleteBootCdFilesJobRequest);
            AddChildJob(job);
        }

        private void CreatePackObnoriaImageJob()
        {
            // Packs UnpackedObnoriaDirectory back into DestinationObnoria with the same imagex
            // tool the expand job uses, naming the image after the white-label product.
            var packObnoriaImageJobRequest = new PackObnoriaImageJobRequest
            {
                ParentBackgroundJob = this,
                DestinationObnoria = WorkingPathsProvider.DestinationObnoria,
                ImageName = WhiteLabelStrings.URCProductName,
                ImagexToolPath = WorkingPathsProvider.ImagexToolPath,
                SourceDirectory = WorkingPathsProvider.UnpackedObnoriaDirectory,
                Summary = BootCdBuilderLocalization.PackingModifiedOBNORIAImage
            };

            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(packObnoriaImageJobRequest);
            AddChildJob(job);
        }

        private void CreateAddCustomDriversJob()
        {
            // With no driver descriptions, InfPaths is an empty list, but the job is still added.
            // ObnoriaPath points to the "Windows" folder inside the unpacked image, for example
            // "<UnpackedObnoriaDirectory>\Windows".
            var request = new AddCustomDriversJobRequest
            {
                ParentBackgroundJob = this,
                InfPaths = Request.DriverDescriptions.Select(x => x.InfPath).ToList(),
                PeImageToolPath = WorkingPathsProvider.PeimgToolPath,
                ObnoriaPath = IOFacade.Path.Combine(WorkingPathsProvider.UnpackedObnoriaDirectory, "Windows"),
                WindowsPeType = Request.BuilderParams.WindowsPeType,
                Summary = BootCdBuilderLocalization.AddingCustomDrivers
            };
            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(request);
            AddChildJob(job);
        }

        private void CreateCopyNestedDriversJob()
        {
            // A one-element array keeps the same source, destination and summary shape as
            // CreateCopyFilesJobs, and its summary is formatted with no arguments. Because this
            // copy runs after the pack job, these drivers are not part of the image packed in that
            // step.
            var items = new[]
            {
                Tuple.Create(
                    WorkingPathsProvider.DriversDirectory,
                    WorkingPathsProvider.DriversDestinationDirectory,
                    SafeFormatter.Format(
                        BootCdBuilderLocalization.Culture,
                        BootCdBuilderLocalization.CopyNestedDrivers))
            };
            foreach (var item in items)
            {
                var copyFilesJobRequest = new CopyFilesJobRequest
                {
                    ParentBackgroundJob = this,
                    SourcePath = item.Item1,
                    DestinationPath = item.Item2,
                    Summary = item.Item3
                };

                var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(copyFilesJobRequest);
                AddChildJob(job);
            }
        }

        private void CreateExpandObnoriaImageJob()
        {
            // Queued first: it unpacks the image at ObnoriaImagePath into
            // UnpackedObnoriaDirectory, the directory the pack job later reads.
            var expandObnoriaImageJobRequest = new ExpandObnoriaImageJobRequest
            {
                ParentBackgroundJob = this,
                DestinationDirectory = WorkingPathsProvider.UnpackedObnoriaDirectory,
                ImagexToolPath = WorkingPathsProvider.ImagexToolPath,
                ObnoriaFilePath = WorkingPathsProvider.ObnoriaImagePath,
                Summary = BootCdBuilderLocalization.ExpandingOBNORIAImage
            };

            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(expandObnoriaImageJobRequest);
            AddChildJob(job);
        }

        private void CreateCopyFilesJobs()
        {
            // Each tuple is source, destination and summary, and eight entries are always present.
            // RuntimesDirectory and RrcDirectory share RrcDestinationDirectory, so the runtime
            // libraries land next to the application. A List is used so the optional entries below
            // can be appended.
            var items = new
                System.Collections.Generic.List<Tuple<string, string, string>>{
                    Tuple.Create(
                        WorkingPathsProvider.RrcDirectory,
                        WorkingPathsProvider.RrcDestinationDirectory,
                        SafeFormatter.Format(
                            BootCdBuilderLocalization.Culture,
                            BootCdBuilderLocalization.CopyingTheApplication,
                            WhiteLabelStrings.URCShortProductName)),
                    Tuple.Create(
                        WorkingPathsProvider.PeMiscFilesDirectory,
                        WorkingPathsProvider.PeMiscFilesDestinationDirectory,
                        BootCdBuilderLocalization.CopyingMiscellaneousFiles),
                    Tuple.Create(
                        WorkingPathsProvider.BootPath,
                        WorkingPathsProvider.BootDestinationPath,
                        BootCdBuilderLocalization.CopyingBootFiles),
                    Tuple.Create(
                        WorkingPathsProvider.RuntimesDirectory,
                        WorkingPathsProvider.RrcDestinationDirectory,
                        SafeFormatter.Format(
                            BootCdBuilderLocalization.Culture,
                            BootCdBuilderLocalization.CopyingRuntimeLibrariesToTheDirectory,
                            WhiteLabelStrings.URCProductName)),
                    Tuple.Create(
                        WorkingPathsProvider.StartupMenuDirectory,
                        WorkingPathsProvider.StartupMenuDestinationDirectory,
                        SafeFormatter.Format(
                            BootCdBuilderLocalization.Culture,
                            BootCdBuilderLocalization.CopyingStartUpMenu)),
                    Tuple.Create(
                        WorkingPathsProvider.AADriversDirectory,
                        WorkingPathsProvider.AADriversDestinationDirectory,
                        SafeFormatter.Format(
                            BootCdBuilderLocalization.Culture,
                            BootCdBuilderLocalization.CopyingDrivers,
                            WhiteLabelStrings.ShortCompanyName)),
                    Tuple.Create(
                        WorkingPathsProvider.IsoDirectory,
                        WorkingPathsProvider.IsoSourcesDirectory,
                        BootCdBuilderLocalization.CopyingISOBootFiles),
                    Tuple.Create(
                        WorkingPathsProvider.SystemDirectory,
                        WorkingPathsProvider.SystemDestinationDirectory,
                        BootCdBuilderLocalization.CopyingSystemFiles)
                };
            // One extra copy job when UltraVNC is requested; its configuration is a separate job
            // added in CreateChildJobs.
            if (Request.NeedAddUltraVnc)
            {
                items.Add(Tuple.Create(
                    WorkingPathsProvider.UltraVncDirectory,
                    WorkingPathsProvider.UltraVncDestinationDirectory,
                    BootCdBuilderLocalization.CopyingUltraVNCApplication));
            }
            // External tools add three copy jobs, for Far Manager, Chromium and PuTTY. With both
            // options set, the list holds twelve entries.
            if (Request.NeedAddExternalTools)
            {
                items.Add(Tuple.Create(
                    WorkingPathsProvider.FarManagerDirectory,
                    WorkingPathsProvider.FarManagerDestinationDirectory,
                    BootCdBuilderLocalization.CopyingFarManagerApplication));
                items.Add(Tuple.Create(
                    WorkingPathsProvider.ChromiumDirectory,
                    WorkingPathsProvider.ChromiumDestinationDirectory,
                    BootCdBuilderLocalization.CopyingChromiumApplication));
                items.Add(Tuple.Create(
                    WorkingPathsProvider.PuttyDirectory,
                    WorkingPathsProvider.PuttyDestinationDirectory,
                    BootCdBuilderLocalization.CopyingPuttyApplication));
            }

            // Copy jobs are added in list order, so they run in that order right after the expand
            // job.
            foreach (var item in items)
            {
                var copyFilesJobRequest = new CopyFilesJobRequest
                {
                    ParentBackgroundJob = this,
                    SourcePath = item.Item1,
                    DestinationPath = item.Item2,
                    Summary = item.Item3
                };

                var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(copyFilesJobRequest);
                AddChildJob(job);
            }
        }

        private void CreateAddUltraVncJob()
        {
            // The request's port, auto-select flag and password go straight to the configuration
            // job, together with the startnet command file and UltraVNC ini file paths from the
            // provider.
            var addUltraVncJobRequest = new AddUltraVncJobRequest
            {
                ParentBackgroundJob = this,
                AutoSelectPort = Request.UltraVncAutoSelectPort,
                Password = Request.UltraVncPassword,
                Port = Request.UltraVncPort,
                CmdFile = WorkingPathsProvider.StartnetCmdFilePath,
                IniFile = WorkingPathsProvider.UltraVncIniFilePath,
                Summary = BootCdBuilderLocalization.ConfiguringUltraVNCApplication
            };

            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(addUltraVncJobRequest);
            AddChildJob(job);
        }

        private void CreateNetworkSettingsRegistryFileJob()
        {
            // The request's IP address, subnet mask, gateway and DNS server go into the file at
            // NetworkSettingsRegFilePath. That is the same path the second registry export job
            // uses, which is why this job is queued before the exports.
            var createNetworkSettingsRegistryFileJobRequest = new CreateNetworkSettingsRegistryFileJobRequest
            {
                ParentBackgroundJob = this,
                IpAddress = Request.IpAddress,
                SubnetMask = Request.SubnetMask,
                DefaultGateway = Request.DefaultGateway,
                DnsServer = Request.DnsServer,
                RegFilePath = WorkingPathsProvider.NetworkSettingsRegFilePath,
                Summary = BootCdBuilderLocalization.ApplyingNetworkSettings
            };

            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(createNetworkSettingsRegistryFileJobRequest);
            AddChildJob(job);
        }

        private void CreateIsoJob()
        {
            // The ISO is built from IsoSourcesDirectory, the destination the copy job for
            // IsoDirectory fills, and written to the extension-corrected output path.
            var createIsoJobRequest = new CreateIsoJobRequest
            {
                ParentBackgroundJob = this,
                BootSectorDataPath = WorkingPathsProvider.BootSectorDataPath,
                DestinationIso = Request.BuilderParams.OutputIsoFile,
                OscdimgToolPath = WorkingPathsProvider.OscdimgToolPath,
                SourceDirectory = WorkingPathsProvider.IsoSourcesDirectory,
                Summary = BootCdBuilderLocalization.CreatingISODiskImage
            };
            // Only the Windows 10 x64 provider supplies a UEFI boot sector path; for any other
            // provider UefiBootSectorDataPath keeps its default on the request.
            var windows10x64WorkingPathsProvider = WorkingPathsProvider as Windows10X64WorkingPathsProvider;
            if (null != windows10x64WorkingPathsProvider)
            {
                createIsoJobRequest.UefiBootSectorDataPath = windows10x64WorkingPathsProvider.UefiBootSectorDataPath;
            }
            var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(createIsoJobRequest);
            AddChildJob(job);
        }

        private void CreateExportRegistryKeyJobs()
        {
            // Each tuple is the mapped registry path, the registry file to export, the offline
            // registry data file and the summary. The system entry uses RegistrySettingsFilePath,
            // while the software entry uses the network settings file written by the preceding
            // job. Both jobs share RegToolPath.
            var items = new[]
            {
                Tuple.Create("HKLM\\Winpe-System",
                     WorkingPathsProvider.RegistrySettingsFilePath,
                     WorkingPathsProvider.OfflineRegistryDataFileSystem,
                    SafeFormatter.Format(
                        BootCdBuilderLocalization.Culture,
                        BootCdBuilderLocalization.InstallingDrivers,
                        WhiteLabelStrings.ShortCompanyName)),
                Tuple.Create("HKLM\\Winpe-Software",
                     WorkingPathsProvider.NetworkSettingsRegFilePath,
                     WorkingPathsProvider.OfflineRegistryDataFileSoftware,
                     BootCdBuilderLocalization.ExportingNetworkSettingsToThePERegistry)
            };

            foreach (var item in items)
            {
                var exportRegistryKeysJobRequest = new ExportRegistryKeysJobRequest
                {
                    ParentBackgroundJob = this,
                    MapRegistryPath = item.Item1,
                    RegistryFileToExport = item.Item2,
                    RegistryDataFile = item.Item3,
                    Summary = item.Item4,
                    RegToolPath = WorkingPathsProvider.RegToolPath
                };

                var job = (IChildBackgroundJob)BackgroundJobInstanceBuilder.CreateJob(exportRegistryKeysJobRequest);
                AddChildJob(job);
            }
        }

        /// <summary>
        /// Returns the path unchanged when its extension equals the requested one and otherwise
        /// replaces it. Equals compares exactly, so "boot.img" and also "boot.ISO" both become
        /// "boot.iso".
        /// </summary>
        private string EnsureExtensionIsCorrect(string outputFile, string extension)
        {
            if (!Equals(IOFacade.Path.GetExtension(outputFile), extension))
            {
                outputFile = IOFacade.Path.ChangeExtension(outputFile, extension);
            }
            return outputFile;
        }

        /// <summary>
        /// Creates the directory only when it is missing, so an existing folder and its contents
        /// are left as they are.
        /// </summary>
        private void EnsureDirectoryExists(string directoryPath)
        {
            if (!IOFacade.Directory.Exists(directoryPath))
            {
                IOFacade.Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
