/*
 * Registers an O3E Phantom repository as a background job. Initialization sets the summary from
 * the request's OpenExisting flag. The job action then creates the repository through the
 * repository service and raises a repository-created event. Both services are set from outside
 * before the action runs. The event is raised only after CreateRepository returns, so if the
 * service throws there is no event and progress never reaches 100.
 */
#define CODE_ANALYSIS
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    [BackgroundJobStaticInfo(BackgroundJobType.RegisterO3EPhantomRepository, IsCancelable = false,
        JobProgressUnitName = "percent", JobKind = BackgroundJobKind.Work)]
    public class O3EPhantomRegisterRepositoryJob :  ChildBackgroundJob, IO3EPhantomRegisterRepositoryJob
    {
        public O3EPhantomRegisterRepositoryJob(O3EPhantomRegisterRepositoryJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Typed view of the base request; the cast holds because the only constructor takes this
        /// request type.
        /// </summary>
        public O3EPhantomRegisterRepositoryJobRequest Request => (O3EPhantomRegisterRepositoryJobRequest) base.Request;

        [ExternalDependency]
        public IO3ERepositoryService RepositoryService { get; set; }

        [ExternalDependency]
        public ICoreMetadataService CoreMetadataService { get; set; }

        protected override Action JobActionInternal => RegisterRepository;

        protected override void InitializeJobInternal()
        {
            // OpenExisting true picks the CreateRepository text and false picks the
            // CreateNewRepository text; both are formatted with the configured display name.
            Summary = Request.OpenExisting
                ? SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreateRepository,
                    Request.RepositoryConfiguration.DisplayName)
                : SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreateNewRepository,
                    Request.RepositoryConfiguration.DisplayName);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Entire job should not fail")]
        private void RegisterRepository()
        {
            Phase = SafeFormatter.Format(O3ELocalization.Culture, O3ELocalization.CreatingRepository);

            RepositoryService.CreateRepository(Request.RepositoryConfiguration,Request.ServerConfiguration);

            // The event carries the repository's id, display name and the O3EPhantom repository
            // type, taken from the same configuration that was just created.
            EventGenerator.GenerateEvent<RepositoryCreatedEvent, RepositoryStatusChangedEventDetailsInfo>(
                new RepositoryStatusChangedEventDetailsInfo(Request.RepositoryConfiguration.Id,
                    Request.RepositoryConfiguration.DisplayName, RepositoryType.O3EPhantom));

            // Progress is counted in percent, as the attribute declares, so completion is reported
            // in a single step at the end.
            Progress = 100;
        }
    }
}
