/*
 * Holds the background job service, the delete helper factory and the services container, and
 * builds a RepositoryCleaner for a repository on request. Each Create call returns a new cleaner
 * with its own new FileVersionDeleteHelper. The cleaner's constructor subscribes it to the
 * repository's status changes and to the container's shutdown event.
 */
namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    using System.Diagnostics.CodeAnalysis;

    using Core.Contracts.BackgroundJobs;
    using Core.Implementation.DeferredDelete.Contracts;
    using Core.Implementation.Repositories;

    using ServiceHost.Contracts.Services;

    /// <summary>
    /// This class generates repository cleaner instances.
    /// </summary>
    public class RepositoryCleanerFactory : IRepositoryCleanerFactory
    {
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IFileVersionDeleteHelperFactory _fileVersionDeleteHelperFactory;
        private readonly IServicesContainer _servicesContainer;

        public RepositoryCleanerFactory(
                IBackgroundJobService backgroundJobService, 
                IFileVersionDeleteHelperFactory fileVersionDeleteHelperFactory,
                IServicesContainer servicesContainer)
        {
            this._backgroundJobService = backgroundJobService;
            this._fileVersionDeleteHelperFactory = fileVersionDeleteHelperFactory;
            this._servicesContainer = servicesContainer;
        }

        /// <summary>
        /// Creates repository delete helper.
        /// </summary>
        /// <param name="repository">
        /// The repository.
        /// </param>
        /// <returns>
        /// The <see cref="IRepositoryCleaner"/>.
        /// </returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is a factory method, it should not dispose")]
        public IRepositoryCleaner Create(IDvmRepositoryInternal repository)
        {
            // The cleaner is returned undisposed; the caller owns it. Its Dispose releases the
            // queue and token source and detaches the status handler.
            return new RepositoryCleaner(repository, this._fileVersionDeleteHelperFactory.Create(repository), _backgroundJobService, _servicesContainer);
        }
    }
}
