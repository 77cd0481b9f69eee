/*
 * Manages scheduled report configurations on top of a generic scheduling base: it validates each
 * entry, turns an entry into a command through the command factory, and raises an added, changed,
 * paused, resumed or deleted event for each matching base notification. Validation needs at least
 * one destination and checks every destination that is set. E-mail lists must give at least one
 * syntactically valid address. A file destination must be local, network share or cloud, each with
 * its own permission or connection check. Deleting an entry also drops its last-report end time
 * from the register, so no end time is left behind for that id.
 */
using Replay.Common.Contracts.Cloud;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Core.Contracts.AutoReporting;
using Replay.Core.Contracts.AutoReporting.Destinations;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.AutoReport;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Scheduling;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using System;
using System.Globalization;
using System.Linq;

namespace Replay.Core.Implementation.AutoReporting
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Disposed correctly")]
    public class AutoReportService : SchedulingService<AutoReportConfiguration>, IAutoReportService
    {
        /// <summary>
        /// Configuration path handed to the base constructor, separate from the register's own
        /// path, so configurations and end-time records are kept under different keys.
        /// </summary>
        public static readonly string ConfigurationName = @"AutoReport\Configurations";

        private readonly ICommandFactory _commandFactory;
        private readonly ICloudProviderFactory _cloudProviderFactory;
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IIOFacade _ioFacade;
        private readonly IAutoReportRegister _autoReportRegister;

        #region service life-cycle

        public AutoReportService(
            ICommandsScheduler commandsScheduler,
            IConfigurationService configurationService,
            ICommandFactory commandFactory,
            INetworkShareMapper networkShareMapper,
            ICloudProviderFactory cloudProviderFactory,
            IIOFacade ioFacade,
            IAutoReportRegister autoReportRegister)
            : base(commandsScheduler, configurationService, ConfigurationName)
        {
            _commandFactory = commandFactory;
            _networkShareMapper = networkShareMapper;
            _cloudProviderFactory = cloudProviderFactory;
            _ioFacade = ioFacade;
            _autoReportRegister = autoReportRegister;
        }

        /// <summary>
        /// Assigned from outside after construction rather than through the constructor; every
        /// Notify method below dereferences it, so it must be set before any notification is
        /// raised.
        /// </summary>
        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        /// <summary>
        /// Base checks run first; then both destinations are verified when both are present, and
        /// any failure stops the entry with an exception.
        /// </summary>
        protected override void CheckEntryConfiguration(AutoReportConfiguration configuration)
        {
            base.CheckEntryConfiguration(configuration);

            if (configuration.FileDestination == null && configuration.EmailDestination == null)
            {
                throw new ArgumentException("Scheduled report configuration should contain at least one destination object.");
            }

            if (configuration.FileDestination != null)
            {
                VerifyAutoReportFileDestination(configuration.FileDestination);
            }

            if (configuration.EmailDestination != null)
            {
                VerifyAutoReportEmailDestination(configuration.EmailDestination);
            }
        }

        /// <summary>
        /// The register record is removed after the base handling, keyed by the same id the record
        /// was written under.
        /// </summary>
        protected override void OnEntryConfigurationDeleted(AutoReportConfiguration configuration)
        {
            base.OnEntryConfigurationDeleted(configuration);

            _autoReportRegister.DeleteReportRecord(configuration.Id);
        }

        /// <summary>
        /// The whole configuration goes to the factory, which decides what the scheduled command
        /// does.
        /// </summary>
        protected override ICommand CreateCommand(AutoReportConfiguration configuration)
        {
            return _commandFactory.Create(configuration);
        }

        protected override void NotifyEntryAdded(AutoReportConfiguration newValue)
        {
            // Each notification wraps the configuration in the same details type; only the event
            // type differs between the five methods.
            EventGenerator.GenerateEvent<AutoReportAddedEvent, AutoReportEventDetailsInfo>(new AutoReportEventDetailsInfo(newValue));
        }

        protected override void NotifyEntryChanged(AutoReportConfiguration configuration)
        {
            EventGenerator.GenerateEvent<AutoReportChangedEvent, AutoReportEventDetailsInfo>(new AutoReportEventDetailsInfo(configuration));
        }

        protected override void NotifyEntryPaused(AutoReportConfiguration configuration)
        {
            EventGenerator.GenerateEvent<AutoReportPausedEvent, AutoReportEventDetailsInfo>(new AutoReportEventDetailsInfo(configuration));
        }

        protected override void NotifyEntryResumed(AutoReportConfiguration configuration)
        {
            EventGenerator.GenerateEvent<AutoReportResumedEvent, AutoReportEventDetailsInfo>(new AutoReportEventDetailsInfo(configuration));
        }

        protected override void NotifyEntryDeleted(AutoReportConfiguration oldValue)
        {
            EventGenerator.GenerateEvent<AutoReportDeletedEvent, AutoReportEventDetailsInfo>(new AutoReportEventDetailsInfo(oldValue));
        }

        #endregion

        /// <summary>
        /// Union merges To, CC and Bcc and drops duplicates, so To = {a}, CC = {a}, Bcc = {} leaves
        /// one address to verify; an empty To is accepted when CC or Bcc has entries. All three
        /// collections must be non-null because Union is called on each.
        /// </summary>
        private static void VerifyAutoReportEmailDestination(EmailDestination emailDestination)
        {
            var emails = emailDestination.To.Union(emailDestination.CC).Union(emailDestination.Bcc).ToList();

            if (!emails.Any())
            {
                throw new ArgumentException("At least one of e-mail addresses collections should contain entries.");
            }

            // Each address is checked in turn; the first one that fails verification ends the
            // check with its exception.
            emails.ForEach(UriSyntaxVerificationHelper.VerifyEmail);
        }

        /// <summary>
        /// Type tests run local, then network share, then cloud; any other FileDestination subtype
        /// is rejected with an exception naming its runtime type.
        /// </summary>
        private void VerifyAutoReportFileDestination(FileDestination fileDestination)
        {
            var localDestination = fileDestination as LocalFileDestination;
            if (localDestination != null)
            {
                // Reads the path through the base reference; it is the same object as the local
                // destination.
                string path = fileDestination.Path;
                UriSyntaxVerificationHelper.VerifyLocalPath(path);

                // A folder that does not exist yet is made when the first report is saved.
                if (_ioFacade.Directory.Exists(path) && !_ioFacade.Directory.HasWritePermissions(path))
                {
                    // Invariant culture keeps this message the same on every machine, whereas the
                    // network share failure below uses localized text.
                    string message = SafeFormatter.Format(CultureInfo.InvariantCulture, "No write permissions for auto-report destination folder: '{0}'", path);
                    throw new ArgumentException(message);
                }
            }
            else
            {
                var networkDestination = fileDestination as NetworkFileDestination;
                if (networkDestination != null)
                {
                    UriSyntaxVerificationHelper.VerifyNetworkPath(networkDestination.Path);

                    // Checks write access with the credentials stored in the destination; any
                    // false result, whether the share is unreachable or read-only, gives the same
                    // localized message.
                    if (!_networkShareMapper.HasWritePermissions(networkDestination.Path, networkDestination.UserName, networkDestination.Password))
                    {
                        string message = SafeFormatter.Format(AutoReportLocalization.Culture, AutoReportLocalization.NetworkShareReachabilityCheckFailed, networkDestination.Path);
                        throw new ArgumentException(message);
                    }
                }
                else
                {
                    var cloudDestination = fileDestination as CloudFileDestination;
                    if (cloudDestination != null)
                    {
                        // The provider is created only to test the connection; the using block
                        // disposes it even when VerifyConnect throws, and that exception then goes
                        // on to the caller.
                        using (ICloudProvider cloudProvider = _cloudProviderFactory.Create(cloudDestination.AccountId, cloudDestination.ContainerName))
                        {
                            cloudProvider.VerifyConnect();
                        }
                    }
                    else
                    {
                        throw OnUnsupportedDestinationType(fileDestination);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the exception without throwing it; the caller throws the result.
        /// </summary>
        private static ArgumentException OnUnsupportedDestinationType(FileDestination fileDestination)
        {
            string message = SafeFormatter.Format(CultureInfo.InvariantCulture, "Unsupported auto-report destination type: '{0}'", fileDestination.GetType());
            return new ArgumentException(message);
        }
    }
}
