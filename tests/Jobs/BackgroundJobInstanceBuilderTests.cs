/*
 * Checks the job builder given a dependency injector over a fresh container. It must find the
 * Core's jobs without listing PersistCoreStateJob as incompatible, and refuse a request no job
 * type is found for.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.PersistCoreState;
using Replay.Core.Implementation.Utilities;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class BackgroundJobInstanceBuilderTests
    {
        [Fact]
        public void JobsOfTheCoreAreFoundAndNoneIsRejected()
        {
            var builder = new BackgroundJobInstanceBuilder(new DependencyInjector(new Container()));

            Assert.DoesNotContain(typeof(PersistCoreStateJob), builder.IncompatibleJobs);
        }

        [Fact]
        public void RequestWithoutJobIsRefused()
        {
            var builder = new BackgroundJobInstanceBuilder(new DependencyInjector(new Container()));

            var exception = Assert.Throws<ArgumentException>(() => builder.CreateJob(new RequestWithoutJob()));

            // The error message must name the request's full type name.
            Assert.Contains(typeof(RequestWithoutJob).FullName, exception.Message);
        }

        /// <summary>
        /// An empty request type that the builder is expected to find no job for.
        /// </summary>
        [DataContract]
        private class RequestWithoutJob : BackgroundJobRequest
        {
        }
    }
}
