/*
 * Creates the object that manages virtual standby exports for a location type, for VMware ESXi and
 * Hyper-V only. All dependencies are injected once and handed to a new target on every call,
 * together with the service shutdown token read from the services container in the constructor.
 * Any other type raises NotSupportedException with a localized message naming the type.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Contracts.VSphere;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Implementation.Export.VirtualStandbyTarget
{
    public sealed class VirtualStandbyTargetFactory : IVirtualStandbyTargetFactory
    {
        private readonly IHyperVWmiConnectionFactory _hyperVWmiConnectionFactory;
        private readonly IHyperVHelper _hyperVHelper;
        private readonly IVSphereService _vsphereService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;
        private readonly IMetadataCacheServiceAdapter _metadataCacheService;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// Captured once, so every target made later receives the same shutdown token.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        public VirtualStandbyTargetFactory(
            IHyperVWmiConnectionFactory hyperVWmiConnectionFactory,
            IHyperVHelper hyperVHelper,
            IVSphereService vsphereService,
            IBackgroundJobService backgroundJobService,
            IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory,
            IMetadataCacheServiceAdapter metadataCacheService,
            IEventGenerator eventGenerator,
            IServicesContainer servicesContainer)
        {
            _hyperVWmiConnectionFactory = hyperVWmiConnectionFactory;
            _hyperVHelper = hyperVHelper;
            _vsphereService = vsphereService;
            _backgroundJobService = backgroundJobService;
            _hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
            _metadataCacheService = metadataCacheService;
            _eventGenerator = eventGenerator;
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
        }

        public IVirtualStandbyTarget Create(Type locationType)
        {
            // Types are compared with ==, so only the exact class matches; a type derived from a
            // location class falls through to the exception.
            if (locationType == typeof(VmwareEsxVirtualMachineLocation))
            {
                // The ESXi target needs only vSphere access, background jobs and events; the
                // Hyper-V target also needs WMI connections, the Hyper-V helper, a WMI machine
                // factory and the metadata cache.
                return new EsxiVirtualStandbyTarget(
                    _vsphereService,
                    _backgroundJobService,
                    _eventGenerator,
                    _shutdownCancellationToken);
            }

            if (locationType == typeof(HyperVVirtualMachineLocation))
            {
                return new HyperVVirtualStandbyTarget(
                    _hyperVWmiConnectionFactory,
                    _hyperVHelper,
                    _backgroundJobService,
                    _hyperVWmiVirtualMachineFactory,
                    _metadataCacheService,
                    _eventGenerator,
                    _shutdownCancellationToken);
            }

            // A null locationType matches neither branch and then throws NullReferenceException on
            // Name here.
            var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualStandbyTargetNotAvailable, locationType.Name);
            throw new NotSupportedException(message);
        }
    }
}
