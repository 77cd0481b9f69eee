/*
 * Maps each background job request type to the concrete job class and constructor that accept it,
 * and then builds jobs from requests through that map. The map is filled once, in the constructor,
 * by reflecting over the executing assembly. CreateJob looks up the request's runtime type,
 * invokes the matching constructor with the request, and then hands the new job to the dependency
 * injector. Constructors that lack exactly one parameter derived from BackgroundJobRequest, or
 * whose request type is already claimed, are logged and their job types listed as incompatible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.BackgroundJobs.Resources;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// This class is instance builder of background job.
    /// Scans the assembly for jobs whose constructors take a single request parameter.
    /// </summary>
    public sealed class BackgroundJobInstanceBuilder : IBackgroundJobInstanceBuilder
    {
        private readonly IDependencyInjector _dependencyInjector;
        private readonly Type _backgroundJobType = typeof( BackgroundJob );
        private readonly Type _backgroundJobRequestType = typeof( BackgroundJobRequest );

        /// <summary>
        /// Keyed by the exact request type. A request whose runtime type is a subclass of a
        /// registered type will not match the base type's entry.
        /// </summary>
        private readonly Dictionary<Type, BackgroundJobBuildingInfo> _backgroundJobInfos
            = new Dictionary<Type, BackgroundJobBuildingInfo>();

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// One entry is added per rejected constructor, so a job type with several rejected
        /// constructors appears several times.
        /// </summary>
        private readonly List<Type> _incompatibleJobs = new List<Type>();

        public BackgroundJobInstanceBuilder( IDependencyInjector dependencyInjector )
        {
            _dependencyInjector = dependencyInjector;
            RegisterJobTypes();
        }

        public IEnumerable<Type> IncompatibleJobs
        {
            // Returns a copy, so callers cannot change the internal list.
            get { return new List<Type>( _incompatibleJobs ); }
        }

        public IBackgroundJob CreateJob( BackgroundJobRequest request )
        {
            return CreateJob<IBackgroundJob>( request );
        }

        /// <summary>
        /// If the job registered for this request does not implement IChildBackgroundJob, the cast
        /// in the generic overload throws InvalidCastException, and that exception is not wrapped.
        /// </summary>
        public IChildBackgroundJob CreateJob( ChildBackgroundJobRequest request )
        {
            return CreateJob<IChildBackgroundJob>( request );
        }

        public T CreateJob<T>( BackgroundJobRequest request )
            where T : IBackgroundJob
        {
            var buildingInfo = GetJobBuildingInfo( request );

            T job;
            try
            {
                // Exceptions thrown inside the job constructor arrive wrapped in
                // TargetInvocationException. They are rethrown as InvalidOperationException, with
                // the constructor's own exception kept as the inner exception.
                job = (T)buildingInfo.JobConstructor.Invoke( new object[] { request } );
            }
            catch ( TargetInvocationException ex )
            {
                throw new InvalidOperationException(
                    BackgroundJobsLocalization.JobInstantiationFailed
                                              .Format( BackgroundJobsLocalization.Culture, buildingInfo.JobType, buildingInfo.JobConstructor ),
                    ex.InnerException );
            }

            // Injection runs only after construction finishes, so job constructors cannot use
            // injected members.
            _dependencyInjector.InitializeObject( job );

            return job;
        }

        private BackgroundJobBuildingInfo GetJobBuildingInfo( BackgroundJobRequest request )
        {
            var jobRequestType = request.GetType();

            try
            {
                // A missing key is turned into an ArgumentException that names the unregistered
                // request type.
                return _backgroundJobInfos[jobRequestType];
            }
            catch ( KeyNotFoundException )
            {
                throw new ArgumentException(
                    BackgroundJobsLocalization.UnknownRequestType
                                              .Format( BackgroundJobsLocalization.Culture, request.GetType() ) );
            }
        }

        private void RegisterJobTypes()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // IsSubclassOf excludes BackgroundJob itself, and abstract classes are filtered out,
            // so only concrete derived jobs in this assembly are registered.
            var jobTypes = assembly.GetTypes()
                                  .Where( t => t.IsSubclassOf( _backgroundJobType ) && !t.IsAbstract ).ToArray();

            _logger.Debug( "Reflecting assembly '{0}'. {1} job types found.", assembly.FullName, jobTypes.Length );

            foreach ( var jobType in jobTypes )
            {
                // Every public instance constructor is checked. A job with several valid
                // constructors is therefore registered under each of their request types.
                var jobConstructors = jobType.GetConstructors();
                foreach ( var jobConstructor in jobConstructors )
                {
                    Type jobRequestType;
                    try
                    {
                        // Single throws for zero parameters as well as for several, so
                        // parameterless constructors are also rejected here.
                        jobRequestType = jobConstructor.GetParameters().Single().ParameterType;
                    }
                    catch ( InvalidOperationException )
                    {
                        _logger.Error( "Type '{0}' constructor '{1}' has multiple parameters that is not supported.",
                                      jobType, jobConstructor );
                        _incompatibleJobs.Add( jobType );
                        continue;
                    }

                    // IsSubclassOf is false for BackgroundJobRequest itself, so a constructor
                    // taking exactly the base request type is rejected.
                    if ( !jobRequestType.IsSubclassOf( _backgroundJobRequestType ) )
                    {
                        _logger.Error( "Type '{0}' constructor '{1}' has single parameter that type is incompatible.\nParameter type must be derived from '{2}'",
                                      jobType, jobConstructor, _backgroundJobRequestType );
                        _incompatibleJobs.Add( jobType );
                        continue;
                    }

                    var parameterType = jobRequestType;
                    var buildingInfo = new BackgroundJobBuildingInfo()
                    {
                        JobType = jobType,
                        JobConstructor = jobConstructor
                    };

                    try
                    {
                        // Add throws on a duplicate key. The job registered first keeps the
                        // request type, and every later job type is marked incompatible. Which job
                        // comes first depends on the order in which reflection returns types and
                        // constructors.
                        _backgroundJobInfos.Add( parameterType, buildingInfo );
                    }
                    catch ( ArgumentException )
                    {
                        var addedType = _backgroundJobInfos[parameterType].JobType;
                        _logger.Error( "Request type '{0}' refers to multiple job types: \n'{1}'/n'{2}'\nRequest type should refer to single job type. All next types will be skipped",
                                      parameterType, addedType, jobType );
                        _incompatibleJobs.Add( jobType );
                    }
                }
            }
        }
    }
}
