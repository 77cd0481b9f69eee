/*
 * Reports events for the virtual machine deployment job. It hands the base component a map that
 * replaces the generic started, succeeded, canceled and failed events with deployment-specific
 * event types. For event details it yields one record that carries the cloud type given at
 * construction and the virtual machine name from the owner's request.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Clouds;
using System.Collections.Generic;
using System;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Cloud.Deployment
{
    public sealed class DeployCloudVirtualMachineJobReportingComponent : BackgroundJobReportingComponent
    {
        public DeployCloudVirtualMachineJobReportingComponent(IBackgroundJob owner, string cloudType)
            : base(owner, OverriddenEventsMap)
        {
            _cloudType = cloudType;
        }

        /// <summary>
        /// Static and shared by every instance; it is passed to the base constructor, so the
        /// mapping is fixed before any instance exists.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
        {
            { BackgroundJobEventType.Started,   typeof(DeployCloudVirtualMachineStartedEvent)},
            { BackgroundJobEventType.Succeeded, typeof(DeployCloudVirtualMachineSucceededEvent)},
            { BackgroundJobEventType.Canceled,  typeof(DeployCloudVirtualMachineCanceledEvent)},
            { BackgroundJobEventType.Failed,    typeof(DeployCloudVirtualMachineFailedEvent)},
        };

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // The as cast yields null for any other request type, and that case becomes an
            // InvalidOperationException instead of a null reference.
            var jobRequest = Owner.Request as DeployCloudVirtualMachineJobRequest;
            if (jobRequest == null)
            {
                throw new InvalidOperationException(CoreCloudLocalization.JobRequestIsNotPresent);
            }

            var eventDetails = new DeployCloudVirtualMachineEventDetailsInfo
            {
                CloudType = _cloudType,
                VirtualMachineNamesSummary = jobRequest.Configuration.VirtualMachineName,
            };

            // Because this is an iterator, the request check above runs only when the caller
            // starts enumerating, not when the method is called.
            yield return eventDetails;
        }

        private readonly string _cloudType;
    }
}
