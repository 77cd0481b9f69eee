/*
 * Runs a cancelable background job that writes recovery tool content onto a USB disk identified by
 * its number. It reports progress and state to the BMR USB key service as it goes. The constructor
 * sets a localized summary naming the target access path, and sets the prepare phase. The action
 * returned by JobActionInternal builds content parameters for a new labeled partition and asks the
 * injected factory for a content action. It forwards that action's progress events, then pushes a
 * Completed, Canceled or Failed state to the service, rethrowing any exception.
 */
using System;
using System.Globalization;
using Replay.Core.Contracts.Appliance.Bmr;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    /// <summary>
    /// Declares the job cancelable with progress counted in bytes; the job's cancellation token is
    /// handed to the content action below.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.CreateBmrUsbKey, JobKind = BackgroundJobKind.NORMAL, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class CreateBmrUsbKeyJob : ParentBackgroundJob, ICreateBmrUsbKeyJob
    {
        /// <summary>
        /// Label given to the partition that the content action creates on the key.
        /// </summary>
        private const string UsbKeyPartitionLabel = "RASR Recovery Tool";

        public CreateBmrUsbKeyJob(CreateBmrUsbKeyJobRequest request)
            : base(request)
        {
            this.Summary = SafeFormatter.Format(
                provider: ApplianceLocalization.Culture,
                template: ApplianceLocalization.CreateBmrUsbKeyJobSummary,
                parameters: new object[]
                                {
                                    request.TargetAccessPath
                                });
            this.Phase = ApplianceLocalization.CreateBmrUsbKeyJobPreparePhase;
        }

        /// <summary>
        /// Property-injected; both dependencies must be set before the job action runs, since it
        /// uses them without null checks.
        /// </summary>
        [ExternalDependency]
        public IVirtualDiskContentActionFactory VirtualDiskContentActionFactory { get; set; }

        [ExternalDependency]
        public IBmrUsbKeyService BmrUsbKeyService { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            // A new reporting component is built on every get, with this job as its owner.
            get { return ReportingComponentsFactory.CreateCreateBmrUsbKeyJobReportingComponent(this); }
        }

        public CreateBmrUsbKeyJobRequest Request
        {
            get
            {
                // Hard cast: throws InvalidCastException if the stored request is of another type.
                return (CreateBmrUsbKeyJobRequest)base.Request;
            }
        }

        #region Overrides of ChildBackgroundJobBase

        protected override Action JobActionInternal
        {
            get
            {
                return this.CreateBmrUsbKeyWithCancelInternal;
            }
        }

        protected override void InitializeJobInternal()
        {
            // Currently there is no initialization for this job
        }

        #endregion

        private void CreateBmrUsbKeyWithCancelInternal()
        {
            try
            {
                // The disk number arrives as text and is parsed with the invariant culture, e.g.
                // "2" gives 2; non-numeric or negative text throws inside the try, so the general
                // catch records Failed.
                uint diskNumber = uint.Parse(
                    this.Request.TargetDiskNumber,
                    CultureInfo.InvariantCulture);

                RasrContentParameters parameters = new RasrContentParameters
                {
                    CreatePartition = true,
                    MakeBootable = false,
                    IncludeLoaderInSystemConfiguration = false,
                    PartitionLabel = UsbKeyPartitionLabel,
                    UpdateProvisioningConfiguration = false,
                    IsRasrUsbKey = true
                };

                var action = this.VirtualDiskContentActionFactory.CreateContentAction(
                    diskNumber,
                    null,
                    parameters,
                    this.CancellationToken);
                // Progress and total are copied on every event, but the service is updated only
                // when the phase text changes; events with phases A, A, B send two updates, not
                // three.
                action.ContentProgressChanged += (sender, args) =>
                {
                    this.Progress = args.CurrentProgress;
                    this.TotalWork = args.TotalProgress;

                    if (this.Phase != args.Phase)
                    {
                        this.Phase = args.Phase;
                        BmrUsbKeyService.UpdateBmrUsbKeyDetails(
                            new CreateBmrUsbKeyDetails
                            {
                                State = CreateBmrUsbKeyState.InProgress,
                                DisplayString = args.Phase,
                                CurrentStep = args.Phase
                            });
                    }
                };

                // Runs synchronously; a non-success result rethrows the action's own exception
                // into the catch clauses below.
                var result = action.PerformAction();
                if (result.ResultType != VirtualDiskContentActionResultType.Success)
                {
                    throw result.ErrorException;
                }
            }
            catch (OperationCanceledException ex)
            {
                // This clause comes before the general one so cancellation is reported as Canceled
                // rather than Failed; OperationCanceledException also matches Exception.
                this.Logger.WarnException(ex, "Create USB job had been canceled");
                BmrUsbKeyService.UpdateBmrUsbKeyDetails(
                    new CreateBmrUsbKeyDetails
                    {
                        State = CreateBmrUsbKeyState.Canceled,
                        DisplayString = ApplianceLocalization.CreateBmrUsbKeyCanceled
                    });
                // Rethrowing lets the job base class see the cancellation after the service has
                // been told.
                throw;
            }
            catch (Exception ex)
            {
                this.Logger.ErrorException(ex, "An error occurred while creating USB key");
                BmrUsbKeyService.UpdateBmrUsbKeyDetails(
                    new CreateBmrUsbKeyDetails
                    {
                        State = CreateBmrUsbKeyState.Failed,
                        ErrorString = ex.Message
                    });
                // Only the exception message reaches the service; the full exception goes to the
                // log above.
                throw;
            }
            // Reached only when no exception was thrown, so Completed is sent once and only after
            // the content action succeeded.
            BmrUsbKeyService.UpdateBmrUsbKeyDetails(
                new CreateBmrUsbKeyDetails
                {
                    State = CreateBmrUsbKeyState.Completed,
                    DisplayString = ApplianceLocalization.CreateBmrUsbKeyCompleted
                });
        }
    }
}
