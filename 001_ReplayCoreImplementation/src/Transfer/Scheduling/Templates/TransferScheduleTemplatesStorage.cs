/*
 * Stores transfer schedule templates in the service configuration section named
 * TransferScheduleTemplates. Reads go through the current configuration. Add, Update and Delete
 * each read a fresh configuration, change its template collection and write it back inside one
 * lock, so concurrent edits through this instance do not overwrite each other.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.Transfer.TransferSchedule.Templates;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Transfer.Scheduling.Templates
{
    public class TransferScheduleTemplatesStorage : ConfigurableService<TransferScheduleTemplatesStorageConfiguration>, ITransferScheduleTemplatesStorage
    {
        /// <summary>
        /// Serializes the read-modify-write cycles of Add, Update and Delete; GetById and Templates
        /// take no lock.
        /// </summary>
        private readonly object _lock = new object();

        public TransferScheduleTemplatesStorage(IConfigurationService configurationService)
            : base(configurationService, "TransferScheduleTemplates", autoSubscribe: true)
        {
        }

        public TransferScheduleTemplatesCollection Templates
        {
            get { return CurrentConfiguration.TemplatesCollection; }
        }

        /// <summary>
        /// Linear search by Id; when nothing matches, it throws ScheduleTemplateNotFoundException
        /// with a localized message instead of returning null.
        /// </summary>
        public TransferScheduleTemplate GetById(Guid id)
        {
            var template = Templates.FirstOrDefault(x => x.Id == id);

            if (template == null)
            {
                throw new ScheduleTemplateNotFoundException(SafeFormatter.Format(
                    TransferLocalization.Culture,
                    TransferLocalization.TransferScheduleTemplateNotFound, id));
            }
            
            return template;

        }       

        public void Add(TransferScheduleTemplate scheduleTemplate)
        {
            lock (_lock)
            {
                var scheduleTemplatesCollection = ReadConfiguration();
                scheduleTemplatesCollection.TemplatesCollection.Add(scheduleTemplate);
                WriteConfiguration(scheduleTemplatesCollection);
            }
        }

        /// <summary>
        /// Acts as replace-or-insert: the first template with the given id is removed if present,
        /// then the new template is appended, so an unknown id still adds it. The new template's
        /// own Id is not compared with id.
        /// </summary>
        public void Update(Guid id, TransferScheduleTemplate scheduleTemplate)
        {
            lock (_lock)
            {
                var scheduleTemplatesCollection = ReadConfiguration();

                var toRemove = scheduleTemplatesCollection.TemplatesCollection.FirstOrDefault(x => x.Id == id);

                if (toRemove != null)
                {
                    scheduleTemplatesCollection.TemplatesCollection.Remove(toRemove);
                }
                
                scheduleTemplatesCollection.TemplatesCollection.Add(scheduleTemplate);

                WriteConfiguration(scheduleTemplatesCollection);
            }
        }

        /// <summary>
        /// Writes the configuration back only when a template was removed; an unknown id changes
        /// nothing.
        /// </summary>
        public void Delete(Guid id)
        {
            lock (_lock)
            {
                var scheduleTemplatesCollection = ReadConfiguration();
                
                var toRemove = scheduleTemplatesCollection.TemplatesCollection.FirstOrDefault(x => x.Id == id);
                if (toRemove != null)
                {
                    scheduleTemplatesCollection.TemplatesCollection.Remove(toRemove);
                    WriteConfiguration(scheduleTemplatesCollection);
                }
                
            }
        }

        /// <summary>
        /// Left empty because Templates reads CurrentConfiguration on every access rather than
        /// keeping its own copy.
        /// </summary>
        protected override void ApplyConfiguration(TransferScheduleTemplatesStorageConfiguration oldConfiguration, TransferScheduleTemplatesStorageConfiguration newConfiguration)
        {
        }
    }
}
