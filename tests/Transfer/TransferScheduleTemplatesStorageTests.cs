/*
 * Exercises the schedule template storage over a ConfigurationService rooted in a temporary
 * folder. Each check reopens the storage on the same folder, so the new instance reads only what
 * the first one saved. Adds, updates and deletes persist, and GetById throws
 * ScheduleTemplateNotFoundException for an unknown id. Update of an absent id adds it, and Delete
 * of an unknown id changes nothing.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Transfer.TransferSchedule.Templates;
using Replay.Core.Implementation.Transfer.Scheduling.Templates;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class TransferScheduleTemplatesStorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder, and
        /// Dispose removes it with everything inside.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p6-templates-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private TransferScheduleTemplatesStorage CreateStorage()
        {
            return new TransferScheduleTemplatesStorage(new ConfigurationService(_folder));
        }

        [Fact]
        public void TemplatesAddedUpdatedAndDeletedAreKeptForTheNextStart()
        {
            var storage = CreateStorage();
            var first = new TransferScheduleTemplate { Id = Guid.NewGuid(), Name = "Hourly" };
            var second = new TransferScheduleTemplate { Id = Guid.NewGuid(), Name = "Nightly" };
            storage.Add(first);
            storage.Add(second);
            storage.Update(first.Id, new TransferScheduleTemplate { Id = first.Id, Name = "Every two hours" });
            storage.Delete(second.Id);

            // A second storage over the same folder sees one template: the first one, under its
            // updated name.
            var next = CreateStorage();
            Assert.Single(next.Templates);
            Assert.Equal("Every two hours", next.GetById(first.Id).Name);
        }

        [Fact]
        public void AnUnknownTemplateIsRefused()
        {
            var storage = CreateStorage();
            storage.Add(new TransferScheduleTemplate { Id = Guid.NewGuid(), Name = "Hourly" });

            var exception = Assert.Throws<ScheduleTemplateNotFoundException>(() => storage.GetById(Guid.NewGuid()));
            Assert.False(string.IsNullOrEmpty(exception.Message));
        }

        [Fact]
        public void UpdatingAnAbsentTemplateAddsItAndDeletingAnUnknownIdChangesNothing()
        {
            var storage = CreateStorage();
            var template = new TransferScheduleTemplate { Id = Guid.NewGuid(), Name = "Weekly" };
            // The id is not stored yet, so this Update adds the template.
            storage.Update(template.Id, template);
            storage.Delete(Guid.NewGuid());

            Assert.Equal(new[] { template.Id }, CreateStorage().Templates.Select(x => x.Id).ToArray());
        }
    }
}
