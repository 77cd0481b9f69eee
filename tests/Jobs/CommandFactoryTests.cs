/*
 * Checks that the command factory maps each scheduled job configuration to its command type,
 * backup to ScheduledBackupCommand and restore to ScheduledRestoreCommand, and hands each new
 * command to the injector's InitializeObject.
 */
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup.Scheduling;
using Replay.Core.Implementation.Scheduling;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    public class CommandFactoryTests
    {
        [Fact]
        public void ScheduledArchiveGetsTheCommandOfItsKindWithItsDependencies()
        {
            var injector = new Fake<IDependencyInjector>();
            var factory = new CommandFactory(injector.Object);

            Assert.IsType<ScheduledBackupCommand>(factory.Create(new ScheduledBackupJobConfiguration()));
            Assert.IsType<ScheduledRestoreCommand>(factory.Create(new ScheduledRestoreJobConfiguration()));
            // Two commands give exactly two InitializeObject calls and no other injector call.
            Assert.Equal(new[] { "InitializeObject", "InitializeObject" }, injector.Calls);
        }
    }
}
