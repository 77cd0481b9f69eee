/*
 * Renders event texts with TemplatedMessagesBuilder from templates whose placeholders are in angle
 * brackets, such as <agentName>, filling them from the event's DetailsInfo, its Message and the
 * machine name. The builder gets a real EventTextComposer and a WhiteLabelingService over a
 * configuration folder unique to each test instance, and Dispose removes that folder. SampleEvent
 * is an empty EventBase subclass, so each test sets only the details it needs.
 */
using System;
using System.IO;
using Replay.Common.WhiteLabeling;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Implementation.Events;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class TemplatedMessagesBuilderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder name.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p2-templates-" + Guid.NewGuid().ToString("N"));
        private readonly TemplatedMessagesBuilder _builder;

        public TemplatedMessagesBuilderTests()
        {
            // Providers of agents, repositories, jobs and remote Cores are not given: the placeholders used here
            // take their values from the event itself, and one that needs a provider must fail on its own.
            _builder = new TemplatedMessagesBuilder(null, null, null, null, new EventTextComposer(),
                new WhiteLabelingService(new ConfigurationService(_folder)), null);
        }

        public void Dispose()
        {
            // Deleted only if it exists, since rendering may never have created the folder.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void EventTextIsRenderedFromTheEventsDetails()
        {
            var alert = new SampleEvent
            {
                Message = "Transfer failed",
                DetailsInfo = new ProtectionEventDetailsInfo(Guid.NewGuid(), "display name") { AgentName = "srv-01" }
            };

            var text = _builder.BuildEventMessage(alert, "<agentName> on <hostName>: <message>");

            // <hostName> is filled with Environment.MachineName and <message> with the event's
            // Message.
            Assert.Equal("srv-01 on " + Environment.MachineName + ": Transfer failed", text);
        }

        [Fact]
        public void PlaceholdersInTheEventMessageAreRenderedToo()
        {
            var alert = new SampleEvent
            {
                Message = "appliance <eventCode> on <hostName>",
                DetailsInfo = new ApplianceDetailsInfo { EventCode = "E-42" }
            };

            var text = _builder.BuildEventMessage(alert, "Alert: <message>");

            // The Message itself holds placeholders, and they are filled too, so <eventCode>
            // becomes E-42 from the appliance details.
            Assert.Equal("Alert: appliance E-42 on " + Environment.MachineName, text);
        }

        [Fact]
        public void RemoteCoreNameOfAnyEventIsRendered()
        {
            var alert = new SampleEvent { DetailsInfo = new ReplicationEventDetailsInfo("target-core") };

            // The remote Core's name is the one given to the replication details' constructor.
            Assert.Equal("Paused replication to target-core", _builder.BuildEventMessage(alert, "Paused replication to <remoteSlaveCoreNameValue>"));
        }

        [Fact]
        public void ValueThatCannotBeRetrievedGivesTheFailureTextInsteadOfFailing()
        {
            // No repository id in the details: the repository name cannot be looked up.
            var alert = new SampleEvent { DetailsInfo = new EventDetailsInfo() };

            // The failed lookup leaves the placeholder text between the unchanged parts of the
            // template, and BuildEventMessage does not throw.
            var text = _builder.BuildEventMessage(alert, "Repository <repositoryName> is offline");

            Assert.StartsWith("Repository ", text);
            Assert.Contains("<repositoryName>", text);
            Assert.EndsWith(" is offline", text);
        }

        [Fact]
        public void TemplateWithoutPlaceholdersIsKept()
        {
            // An event with neither details nor a message still yields the template unchanged.
            Assert.Equal("Nothing to fill", _builder.BuildEventMessage(new SampleEvent(), "Nothing to fill"));
        }

        private class SampleEvent : EventBase
        {
        }
    }
}
