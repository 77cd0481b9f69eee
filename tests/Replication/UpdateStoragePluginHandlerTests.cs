/*
 * Points UpdateStoragePluginHandler at an installer path under a folder that does not exist and
 * checks that the command is reported through the commands service returned by the channel
 * factory's CreateChannel.
 */
using System;
using System.IO;
using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.Commands;
using Cloud.Common.Contracts.DRaaSPlugin;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Implementation.CloudCommunication.Messages.Handlers;
using Xunit;

namespace Replay.Core.Tests.Replication
{
    public class UpdateStoragePluginHandlerTests
    {
        [Fact]
        public void AnInstallerThatCannotBeDownloadedFailsTheCommand()
        {
            var commands = new Fake<ICommandsService>();
            var handler = new UpdateStoragePluginHandler(
                new Fake<ICloudChannelFactory<ICommandsService>>().Returns("CreateChannel", commands.Object).Object,
                new Fake<ICloudCertificateService>().Object);
            var missing = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "installer.exe")).AbsoluteUri;

            handler.HandleMessage(new UpdateStoragePluginServiceMessage { CommandId = "c1", PluginInstallerAddress = missing });

            // SetInProgress then SetFailed, in that order, and no other call on the commands
            // service.
            Assert.Equal(new[] { "SetInProgress", "SetFailed" }, commands.Calls);
        }
    }
}
