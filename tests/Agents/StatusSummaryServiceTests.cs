/*
 * Tests StatusSummaryService with every constructor dependency faked. Create builds the service by
 * reflection: each constructor parameter takes the test's fake for that type, or a fake with no
 * answers otherwise, so a test supplies only the dependencies it checks. Fake builds a fake for a
 * Type known only at run time, with answers keyed by member name and an optional log of calls. The
 * tests cover the critical alerts on the Core home, a repository whose recovery points fail to
 * load, and the split between service errors and recommendations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.DataContracts.Filter;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Implementation.StatusSummary;
using Replay.ServiceHost.Contracts.Services;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class StatusSummaryServiceTests
    {
        private static StatusSummaryService Create(IDictionary<Type, object> fakes)
        {
            // Single throws unless there is exactly one public constructor, so adding an overload
            // breaks every test in this class.
            var constructor = typeof(StatusSummaryService).GetConstructors().Single();
            // Parameters are matched by exact type: a fake registered under another interface that
            // the parameter type derives from is not used.
            var arguments = constructor.GetParameters()
                .Select(p => fakes.ContainsKey(p.ParameterType) ? fakes[p.ParameterType] : Fake(p.ParameterType, new Dictionary<string, object>()))
                .ToArray();
            return (StatusSummaryService)constructor.Invoke(arguments);
        }

        private static object Fake(Type type, IDictionary<string, object> answers, IList<object[]> calls = null)
        {
            // The generic Create is closed over the runtime type with MakeGenericMethod and
            // invoked with a null target because it is static; calls stays null when no log is
            // wanted.
            return typeof(InterfaceFake).GetMethod("Create").MakeGenericMethod(type).Invoke(null, new object[] { answers, calls });
        }

        [Fact]
        public void CoreHomeShowsAtMostTenCriticalAlertsOfThisCore()
        {
            var coreId = Guid.NewGuid();
            var events = new EventSummariesCollection();
            events.Add(new EventSummary { Level = EventLevel.Information, Message = "info" });
            events.Add(new EventSummary { Level = EventLevel.Error, Message = "error" });
            // Indices 0, 2, …, 10 give 6 Critical events and the odd ones 5 Panic events, so 11
            // alerts follow one Information and one Error event, and only 10 may come back.
            for (int i = 0; i < 11; i++)
            {
                events.Add(new EventSummary { Level = i % 2 == 0 ? EventLevel.Critical : EventLevel.Panic, Message = "bad " + i });
            }

            // Each logged call is an array with the member name at index 0 and the first argument
            // at index 1, which is how the search parameters are read back below.
            var eventCalls = new List<object[]>();
            var service = Create(new Dictionary<Type, object>
            {
                { typeof(IEventsService), Fake(typeof(IEventsService), new Dictionary<string, object> { { "GetEvents", events } }, eventCalls) },
                { typeof(ICoreMetadataService), Fake(typeof(ICoreMetadataService), new Dictionary<string, object>
                    {
                        { "GetCurrentBasic", new CoreBasicMetadata { Id = coreId, HostName = "core" } },
                        { "GetCurrentSummary", new CoreSummaryMetadata { HostName = "core" } },
                    }) },
            });

            var home = service.SelectCoreHomeInfo();

            Assert.Equal(10, home.CriticalEvents.Count);
            Assert.All(home.CriticalEvents, x => Assert.True(x.Level >= EventLevel.Critical));
            // "bad 0" coming first shows the alerts keep the order GetEvents returned them in.
            Assert.Equal("bad 0", home.CriticalEvents.First().Message);
            Assert.Equal("core", home.CoreSummaryMetadata.HostName);
            // Single also demands that GetEvents was called exactly once.
            var search = (EventSearchParameters)eventCalls.Single(x => (string)x[0] == "GetEvents")[1];
            Assert.True(search.IsAlert);
            // The search is limited to the id that GetCurrentBasic returned for this Core.
            Assert.Equal(new[] { coreId }, search.CoreIds.ToArray());
        }

        [Fact]
        public void ARepositoryWhoseRecoveryPointsCannotBeReadHasANullDashboardEntry()
        {
            var repository = Fake(typeof(IDvmRepository), new Dictionary<string, object> { { "get_Name", "Repository 1" } });
            // The dictionary of repositories holds exactly one repository.
            var repositories = Fake(typeof(IRepositoriesDictionary<IDvmRepository>), new Dictionary<string, object> { { "get_Values", new[] { (IDvmRepository)repository } } });
            var service = Create(new Dictionary<Type, object>
            {
                { typeof(IRepositoriesProvider), Fake(typeof(IRepositoriesProvider), new Dictionary<string, object> { { "get_DvmRepositories", repositories } }) },
                { typeof(IRecoveryPointsProvider), new Fake<IRecoveryPointsProvider>().On("QueryRecoveryPoints", _ => { throw new InvalidOperationException("The catalog is unavailable"); }).Object },
            });

            // The exception does not escape; the only repository still gets an entry, and that
            // entry is null.
            Assert.Null(Assert.Single(service.GetDvmRepositoriesDashboardInfo()));
        }

        [Fact]
        public void FailedServicesListEveryFailureButRecommendOnlyFromInitializationFailures()
        {
            // Only the first failure is a ServiceInitializationFailedException and carries a
            // recommendation; the second is a plain exception.
            var failures = new Dictionary<string, Exception>
            {
                { "RepositoriesService", new ServiceInitializationFailedException("The repository folder is missing", "Create the folder", null) },
                { "EventsService", new InvalidOperationException("The database is down") },
            };
            var service = Create(new Dictionary<Type, object>
            {
                { typeof(IServicesContainer), Fake(typeof(IServicesContainer), new Dictionary<string, object> { { "get_ServicesFailedToInitialize", failures } }) },
            });

            var info = service.SelectFailedServicesInfo();

            // Each error reads "name: message", in the dictionary's order.
            Assert.Equal(new[] { "RepositoriesService: The repository folder is missing", "EventsService: The database is down" }, info.ServiceErrors);
            // The plain exception adds no recommendation, so only the initialization failure's
            // advice is listed.
            Assert.Equal(new[] { "Create the folder" }, info.ServiceRecommendations);
        }
    }
}
