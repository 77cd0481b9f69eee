/*
 * Checks the order in which O3EPhantomCreateRepositoryJob starts its child jobs, and how a failing
 * child stops it. A fake job instance builder records each request it receives and returns a child
 * job. That child's StartJob logs the request type's name, and its Wait throws when that name is
 * the one set to fail. The job body runs directly on the test thread through its non-public
 * JobActionInternal property, so an exception from a child reaches the test unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// Creating a Phantom O3E repository: deploy (when asked), register, mount and load, one child job after the other.
    /// </summary>
    public class O3EPhantomCreateRepositoryJobTests
    {
        /// <summary>
        /// Names of the request types, in the order their child jobs were started.
        /// </summary>
        private readonly List<string> _started = new List<string>();
        private readonly List<BackgroundJobRequest> _requests = new List<BackgroundJobRequest>();
        /// <summary>
        /// Name of the request type whose child throws from Wait; null means no child fails.
        /// </summary>
        private string _failing;

        private O3EPhantomCreateRepositoryJob CreateJob(bool deploy, bool load)
        {
            var builder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
            {
                var request = (BackgroundJobRequest)args[0];
                _requests.Add(request);
                var name = request.GetType().Name;
                return new Fake<IChildBackgroundJob>()
                    .On("StartJob", _ => { _started.Add(name); return null; })
                    .On("Wait", _ =>
                    {
                        // The failure is raised on Wait, after StartJob has already logged the
                        // child as started.
                        if (name == _failing)
                        {
                            throw new InvalidOperationException(name + " failed");
                        }

                        return null;
                    }).Object;
            });
            var job = new O3EPhantomCreateRepositoryJob(new O3EPhantomCreateRepositoryJobRequest
            {
                RepositoryConfiguration = new O3ERepositoryConfiguration { Id = Guid.NewGuid(), DisplayName = "Repository1" },
                ServerConfiguration = new O3EServerConfiguration { HostName = "storage-host" },
                O3ECredentials = new O3ECredentials { Host = "storage-host" },
                IsDeployRequired = deploy,
                DeploymentSessionId = Guid.NewGuid(),
                ShouldLoadRecoveryPoints = load,
            })
            {
                // The builder, organizer and rate calculator are set on the job before Initialize
                // is called.
                BackgroundJobInstanceBuilder = builder.Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
                RateCalculatorFactory = new RateCalculatorFactory(),
            };
            job.Initialize();
            return job;
        }

        private static void Run(O3EPhantomCreateRepositoryJob job)
        {
            // Reads the property by reflection because it is not public, then invokes the action
            // it returns.
            var action = (Action)typeof(O3EPhantomCreateRepositoryJob)
                .GetProperty("JobActionInternal", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void TheServiceIsDeployedThenTheRepositoryRegisteredMountedAndLoaded()
        {
            var job = CreateJob(deploy: true, load: true);
            job.RepositoriesProvider = new Fake<IRepositoriesProvider>()
                .Returns("get_O3EPhantomRepositories", new Fake<IRepositoriesDictionary<IO3ERepository>>().Object).Object;

            Run(job);

            // Deploy comes first because IsDeployRequired is set, and load comes last because
            // ShouldLoadRecoveryPoints is set.
            Assert.Equal(new[] { "O3EServiceDeployJobRequest", "O3EPhantomRegisterRepositoryJobRequest", "MountRepositoryJobRequest", "LoadRecoveryPointsJobRequest" }, _started);
            // RepositoryHost is taken from the server configuration's host name.
            Assert.Equal("storage-host", job.RepositoryHost);
            // Every child request points back to this job as its parent.
            Assert.All(_requests.OfType<ChildBackgroundJobRequest>(), r => Assert.Same(job, r.ParentBackgroundJob));
        }

        [Fact]
        public void AFailedRegistrationStopsTheJobBeforeTheMount()
        {
            // Registration fails, and deploy is off, so registration is the first child.
            _failing = "O3EPhantomRegisterRepositoryJobRequest";
            var job = CreateJob(deploy: false, load: false);

            Assert.Throws<InvalidOperationException>(() => Run(job));

            // Only registration started; the mount and later children never do.
            Assert.Equal(new[] { "O3EPhantomRegisterRepositoryJobRequest" }, _started);
        }
    }
}
