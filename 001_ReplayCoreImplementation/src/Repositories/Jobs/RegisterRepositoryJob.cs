/*
 * Registers a repository as a short-term, non-cancelable child background job. The request carries
 * the repository and server configuration, and InitializeJobInternal builds the summary from it.
 * The job action then creates the repository through the injected service, raises a
 * repository-created event and marks progress complete. RepositoryService is dereferenced by the
 * action, so it must be set before the job runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.RegisterRepository, IsCancelable = false, JobKind = BackgroundJobKind.ShortTerm, JobProgressUnitName = "percent")]
    public class RegisterRepositoryJob : ChildBackgroundJob, IRegisterRepositoryJob
    {
        public RegisterRepositoryJob(RegisterRepositoryJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Narrows the base request to the concrete type; the explicit cast throws
        /// InvalidCastException if the base holds any other request type.
        /// </summary>
        public new RegisterRepositoryJobRequest Request => (RegisterRepositoryJobRequest)base.Request;

        [ExternalDependency]
        public IO3ERepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public Common.Contracts.Metadata.ICoreMetadataService CoreMetadataService { get; set; }

        protected override Action JobActionInternal => RegisterRepository;

        protected override void InitializeJobInternal()
        {
            // OpenExisting selects one of two localized summary templates, and each is formatted
            // with the repository display name.
            Summary = Request.OpenExisting
                          ? SafeFormatter.Format(O3ELocalization.Culture,
                                                 O3ELocalization.CreateRepository,
                                                 Request.RepositoryConfiguration.DisplayName)
                          : SafeFormatter.Format(O3ELocalization.Culture,
                                                 O3ELocalization.CreateNewRepository,
                                                 Request.RepositoryConfiguration.DisplayName);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Entire job should not fail")]
        private void RegisterRepository()
        {
            Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreatingRepository);

            // An exception from CreateRepository propagates out of the action, so the event below
            // is raised only after creation returns normally.
            RepositoryService.CreateRepository(Request.RepositoryConfiguration, Request.ServerConfiguration);

            EventGenerator.GenerateEvent<RepositoryCreatedEvent, RepositoryStatusChangedEventDetailsInfo>(
                new RepositoryStatusChangedEventDetailsInfo(
                    Request.RepositoryConfiguration.Id,
                    Request.RepositoryConfiguration.DisplayName,
                    RepositoryType.Local));

            // Progress is counted in percent, per the attribute, and this single jump to 100 is
            // the action's only progress update.
            Progress = 100;
        }
    }
}
