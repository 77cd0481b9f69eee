/*
 * Builds one scheduled report from a stored configuration and delivers it by email, to a file, or
 * both. Execute asks the request factory for a request, has the builder render it, then tries each
 * configured destination on its own, so one failing does not stop the other. Each attempt logs and
 * raises a success or failure event. Only when every attempted delivery succeeds is the request's
 * end time written to the register as the last reported end time.
 */
namespace Replay.Core.Implementation.AutoReporting
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using Contracts.AutoReporting;
    using Contracts.AutoReporting.Destinations;
    using Contracts.Cloud;
    using Contracts.Emails;
    using Contracts.Events;
    using Contracts.Events.EventDefinitions.AutoReport;
    using Contracts.Reporting;
    using Contracts.Scheduling;
    using Contracts.Utilities;
    using Replay.Logging;
    using Reporting;
    using Common.Contracts.Cloud;
    using Common.Contracts.Win32Api;
    using Common.Implementation.NetworkAccess;
    using Common.Implementation.Utilities.IOWrappers;
    using Replay.Localization.Base.Contracts;
    using Replay.Reporting.Contracts;
    using Scheduling;
    using Replay.Reporting.Implementation.Resources;

    public class AutoReportCommand : ICommand
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Computed once in the constructor and pushed as the logging context in Execute, so every
        /// log line of a run carries the configuration name.
        /// </summary>
        private readonly string _loggerDescription;

        private readonly AutoReportConfiguration _autoReportConfiguration;

        public AutoReportCommand(AutoReportConfiguration autoReportConfiguration)
        {
            _autoReportConfiguration = autoReportConfiguration;
            _loggerDescription = SafeFormatter.Format(CultureInfo.InvariantCulture, "Scheduled report '{0}'",
                _autoReportConfiguration.ConfigurationName);
        }

        /// <summary>
        /// Injected dependencies; all must be set before Execute runs.
        /// </summary>
        [ExternalDependency]
        public IReportRequestFactory ReportRequestFactory { get; set; }

        [ExternalDependency]
        public IReportBuilder ReportBuilder { get; set; }

        [ExternalDependency]
        public IEmailsService EmailsService { get; set; }

        [ExternalDependency]
        public INetworkShareMapper NetworkShareMapper { get; set; }

        [ExternalDependency]
        public ICloudProviderFactory CloudProviderFactory { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [ExternalDependency]
        public IWin32 Win32 { get; set; }

        [ExternalDependency]
        public IIOFacade IOFacade { get; set; }

        [ExternalDependency]
        public IAutoReportRegister AutoReportRegister { get; set; }

        /// <summary>
        /// A destination counts as configured when it is non-null; both may be set at once, or
        /// neither.
        /// </summary>
        private bool ShouldBeSentByEmail => _autoReportConfiguration.EmailDestination != null;

        private bool ShouldBeStoredAsFile => _autoReportConfiguration.FileDestination != null;

        public void Execute()
        {
            using (NDC.Push(_loggerDescription))
            {
                Logger.Debug("Performing scheduled report");

                ReportDocumentRequest reportRequest = ReportRequestFactory.CreateReportDocumentRequest(_autoReportConfiguration);
                ReportDocument reportDocument = TryCreateReport(reportRequest);
                // Starts true and is ANDed with each attempt. If neither destination is configured
                // it stays true, and the end time is still recorded.
                bool success = true;
                if (ShouldBeSentByEmail)
                {
                    success &= TrySendReportByEmail(reportDocument, reportRequest.StartTime, reportRequest.EndTime);
                }

                if (ShouldBeStoredAsFile)
                {
                    // The file name is built from the format the builder actually produced, not
                    // the configured one.
                    string fileName = ComposeFileName(reportRequest.StartTime, reportRequest.EndTime, reportDocument.Format);
                    success &= TrySaveReportToFile(reportDocument.Content, fileName);
                }
                
                if (success)
                {
                    // Skipped on any delivery failure, so the last recorded end time stays where
                    // it was.
                    AutoReportRegister.WriteLastReportEndTime(_autoReportConfiguration.Id, reportRequest.EndTime);
                }
            }
        }

        /// <summary>
        /// Unlike the other Try methods this one rethrows after notifying, so a build failure ends
        /// Execute before any delivery and before the register is updated.
        /// </summary>
        private ReportDocument TryCreateReport(ReportDocumentRequest reportRequest)
        {
            try
            {
                return ReportBuilder.CreateReport(reportRequest);
            }
            catch (Exception exception)
            {
                NotifyReportGenerationFailed(exception);
                throw;
            }
        }

        // we need to catch all the exceptions
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
        private bool TrySendReportByEmail(ReportDocument reportDocument, DateTime startTime, DateTime endTime)
        {
            try
            {
                // The stream wraps the report bytes and is disposed as soon as SendEmail returns,
                // so the attachment can only be read during that call.
                using (MemoryStream reportStream = new MemoryStream(reportDocument.Content))
                {
                    SendEmailRequest emailRequest = CreateEmailRequest(reportStream, startTime, endTime, reportDocument.Format);
                    EmailsService.SendEmail(emailRequest);
                }

                // The notification sits inside the try, so an exception it raises is handled as a
                // send failure and the method returns false.
                NotifyEmailingSucceeded();
                return true;
            }
            catch (Exception exception)
            {
                NotifyEmailingFailed(exception);
                return false;
            }
        }

        // we need to catch all the exceptions
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is the try method")]
        private bool TrySaveReportToFile(byte[] report, string fileName)
        {
            try
            {
                // Any exception from saving, including an unsupported destination type, ends up in
                // the catch and becomes a false result with a failure event.
                SaveReportToFile(report, fileName);
                NotifyReportFileCreated();
                return true;
            }
            catch (Exception exception)
            {
                NotifyReportFileCreationFailed(exception);
                return false;
            }
        }

        private SendEmailRequest CreateEmailRequest(Stream reportStream, DateTime startTime, DateTime endTime,
            ReportDocumentFormat actualFormat)
        {
            SendEmailRequest request = new SendEmailRequest
                                       {
                                           To = _autoReportConfiguration.EmailDestination.To,
                                           CC = _autoReportConfiguration.EmailDestination.CC,
                                           Bcc = _autoReportConfiguration.EmailDestination.Bcc,
                                           Subject = SafeFormatter.Format(CultureInfo.CurrentCulture, "{0}", _autoReportConfiguration.ReportSettings.ReportKind),
                                           Body = SafeFormatter.Format(CultureInfo.InvariantCulture, CoreReportsLocalization.ReportBody,
                                               _autoReportConfiguration.ReportSettings.ReportKind,
                                               _autoReportConfiguration.ReportFormat,
                                               startTime.ToShortDateString(),
                                               endTime.ToShortDateString()),
                                           Attachments = new Collection<AttachmentDescriptor>
                                           {
                                               new AttachmentDescriptor
                                               {
                                                   Contents = reportStream,
                                                   AttachmentType = "application/octet-stream",
                                                   FileName = ComposeFileName(startTime, endTime, actualFormat)
                                               }
                                           }
                                       };
            return request;
        }

        private void NotifyEmailingSucceeded()
        {
            Logger.Info("Report has been sent by email.");
            Generate<AutoReportToEmailSucceededEvent>();
        }

        private void NotifyEmailingFailed(Exception exception)
        {
            Logger.ErrorException(exception, "Error occurred while sending report by email.");
            Generate<AutoReportToEmailFailedEvent>(exception);
        }

        private void NotifyReportGenerationFailed(Exception exception)
        {
            Logger.ErrorException(exception, "Error occurred while generating report.");
            Generate<AutoReportGenerationFailedEvent>(exception);
        }

        private void SaveReportToFile(byte[] report, string fileName)
        {
            // Local and network targets share the directory and write steps. Local validates the
            // drive first, network authenticates first so later directory access runs with its
            // credentials. Cloud skips the disk-space check and directory creation.
            if (_autoReportConfiguration.FileDestination is LocalFileDestination)
            {
                IOFacade.DriveInfo.ValidateDriveExists(_autoReportConfiguration.FileDestination.Path);

                EnsureDirectoryExists(_autoReportConfiguration.FileDestination.Path);
                WriteReportFile(report, fileName);
            }
            else if (_autoReportConfiguration.FileDestination is NetworkFileDestination)
            {
                AuthenticateNetworkPath();

                EnsureDirectoryExists(_autoReportConfiguration.FileDestination.Path);
                WriteReportFile(report, fileName);
            }
            else if (_autoReportConfiguration.FileDestination is CloudFileDestination)
            {
                WriteReportFileOnCloud(report, fileName);
            }
            else
            {
                throw OnUnsupportedDestinationType();
            }
        }

        private void AuthenticateNetworkPath()
        {
            NetworkFileDestination networkFileDestination = (NetworkFileDestination)_autoReportConfiguration.FileDestination;
            try
            {
                this.NetworkShareMapper.AuthenticateNetworkPath(
                    networkFileDestination.Path,
                    networkFileDestination.UserName,
                    networkFileDestination.Password);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as InvalidOperationException with a localized message
                // naming the path, and the original is kept as the inner exception.
                string errorMessage = SafeFormatter.Format(AutoReportLocalization.Culture, AutoReportLocalization.CouldNotAuthenticateToNetworkLocation, networkFileDestination.Path);
                throw new InvalidOperationException(errorMessage, ex);
            }
        }

        private void WriteReportFile(byte[] report, string fileName)
        {
            // Checking if there is enough free disk space to save the report
            CheckFreeDiskSpace((ulong)report.Length);

            // The file is written directly under the destination path, which EnsureDirectoryExists
            // has already created if needed.
            string path = IOFacade.Path.Combine(_autoReportConfiguration.FileDestination.Path, fileName);

            IOFacade.File.WriteAllBytes(path, report);
        }

        private void WriteReportFileOnCloud(byte[] report, string fileName)
        {
            CloudFileDestination destination = (CloudFileDestination)_autoReportConfiguration.FileDestination;
            
            // The writer's using block closes before the provider's, so the stream is disposed
            // while the provider is still open.
            using (ICloudProvider cloudProvider = CloudProviderFactory.Create(destination.AccountId, destination.ContainerName))
            {
                string path = IOFacade.Path.Combine(destination.Path, fileName);
                using(Stream writer = cloudProvider.GetWriter(destination.ContainerName, path, CancellationToken.None, null))
                {
                    writer.Write(report, 0, report.Length);
                }
            }
        }

        private void NotifyReportFileCreated()
        {
            Logger.Info("Report has been saved to file.");
            Generate<AutoReportToFileSucceededEvent>();
        }

        private void NotifyReportFileCreationFailed(Exception exception)
        {
            Logger.ErrorException(exception, "Error occurred while saving report to file.");
            Generate<AutoReportToFileFailedEvent>(exception);
        }

        /// <summary>
        /// Result looks like "Name [start -- end].Ext". The extension is the enum member name
        /// exactly as written, with its casing, and the dates come from ToStringForFileName.
        /// </summary>
        private string ComposeFileName(DateTime startTime, DateTime endTime, ReportDocumentFormat documentFormat)
        {
            string extension = documentFormat.ToString();

            string result = SafeFormatter.Format(CultureInfo.InvariantCulture,
                "{0} [{1} -- {2}].{3}",
                _autoReportConfiguration.ConfigurationName,
                ToStringForFileName(startTime),
                ToStringForFileName(endTime),
                extension);

            return result;
        }

        private void CheckFreeDiskSpace(ulong requiredSpace)
        {
            DiskFreeInfo freeSpaceInfo = Win32.GetDiskFreeSpaceInfo(_autoReportConfiguration.FileDestination.Path);
            // Free space is measured on the configured destination path, not on the combined file
            // path.
            ulong totalFree = (ulong)freeSpaceInfo.TotalFree;

            // The check requires strictly more free bytes than the report needs: a 1000-byte
            // report with exactly 1000 bytes free is rejected.
            if (requiredSpace >= totalFree)
            {
                string message = SafeFormatter.Format(AutoReportLocalization.Culture, AutoReportLocalization.NotEnoughFreeSpaceOnDestinationDrive);
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so the caller throws. The message names
        /// the destination's runtime type.
        /// </summary>
        private ArgumentException OnUnsupportedDestinationType()
        {
            string message = SafeFormatter.Format(CultureInfo.InvariantCulture,
                "Unsupported auto-report destination type: '{0}'",
                _autoReportConfiguration.FileDestination.GetType());
            ArgumentException exception = new ArgumentException(message);
            return exception;
        }

        private void EnsureDirectoryExists(string directoryPath)
        {
            // Creation runs only when the directory is missing.
            if (!IOFacade.Directory.Exists(directoryPath)) 
            {
                IOFacade.Directory.CreateDirectory(directoryPath);
            }
        }

        private static string ToStringForFileName(DateTime dateTime)
        {
            // replace '/' with '-' as '/' characters are not allowed in file names.
            return dateTime.ToString("d", AutoReportLocalization.Culture).Replace('/', '-');
        }

        /// <summary>
        /// Raises the event with details built from this configuration; the overload below also
        /// attaches the exception.
        /// </summary>
        private void Generate<TEvent>()
            where TEvent : EventBase<AutoReportEventDetailsInfo>, new()
            
        {
            EventGenerator.GenerateEvent<TEvent, AutoReportEventDetailsInfo>(
                new AutoReportEventDetailsInfo(this._autoReportConfiguration));
        }

        private void Generate<TEvent>(Exception exception)
            where TEvent : EventBase<AutoReportEventDetailsInfo>, new()

        {
            EventGenerator.GenerateEvent<TEvent, AutoReportEventDetailsInfo>(
                new AutoReportEventDetailsInfo(this._autoReportConfiguration, exception));
        }
    }
}
