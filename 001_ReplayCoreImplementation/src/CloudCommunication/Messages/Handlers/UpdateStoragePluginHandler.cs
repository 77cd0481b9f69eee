/*
 * Carries out a cloud command that updates the storage plugin. The handler first marks the command
 * in progress on the commands service. It then downloads the installer from the address in the
 * message to a fixed file in the temp folder, checks that file's signing certificate, and launches
 * it with a silent switch. Any exception from those three steps is reported to the service as a
 * failure with its message; otherwise the command is marked completed. The service channel is
 * created lazily on first use and shared by all three status calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;

using Cloud.Common.Communication.Wcf;
using Cloud.Common.Contracts.Common;
using Cloud.Common.Contracts.Commands;
using Cloud.Common.Contracts.DRaaSPlugin;

using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.CloudCommunication.Messages;
using Replay.Logging;

namespace Replay.Core.Implementation.CloudCommunication.Messages.Handlers
{
    /// <summary>
    /// Handler for UpdateStoragePluginServiceMessage.
    /// </summary>
    public class UpdateStoragePluginHandler : ICloudCommunicationMessageHandler
    {
        /// <summary>
        /// One fixed path is shared by the download, the validation and the launch, and each
        /// message overwrites the same file, so those steps must run in order against this path.
        /// </summary>
        private static readonly string StoragePluginInstallerPath = Path.Combine(
            Path.GetTempPath(),
            "StoragePluginInstaller.exe");

        /// <summary>
        /// Class logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly Lazy<ICommandsService> _commandsServiceChannel;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateStoragePluginHandler"/> class.
        /// </summary>
        /// <param name="commandsServiceChannelFactory">Commands service channel factory.</param>
        /// <param name="cloudCertificateService">Access information service.</param>
        public UpdateStoragePluginHandler(
            ICloudChannelFactory<ICommandsService> commandsServiceChannelFactory,
            ICloudCertificateService cloudCertificateService)
        {
            // The certificate is fetched and the channel built only on the first access to Value.
            // With PublicationOnly, threads racing on that first access may each build a channel,
            // but only the first one published is kept, and a failed creation is not cached, so
            // the next access retries it.
            _commandsServiceChannel = new Lazy<ICommandsService>(
                () => commandsServiceChannelFactory.CreateChannel(
                    cloudCertificateService.GetCloudCertificate(System.Threading.CancellationToken.None)),
                System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Gets a collection of supported messages for this handler.
        /// Must not return null, should return empty collection in case no messages are supported.
        /// </summary>
        public IEnumerable<Type> SupportedMessageTypes => new[]
        {
            typeof(UpdateStoragePluginServiceMessage),
        };

        /// <summary>
        /// Handles supported messages.
        /// </summary>
        /// <param name="cloudMessage">Supported message.</param>
        public void HandleMessage(CloudMessage cloudMessage)
        {
            // The cast throws for any other message type. Both the cast and SetInProgress sit
            // outside the try, so a failure in either propagates to the caller and the command is
            // not marked failed.
            var message = (UpdateStoragePluginServiceMessage)cloudMessage;
            _commandsServiceChannel.Value.SetInProgress(message.CommandId);

            try
            {
                // The order matters: the signature check must see the finished download, and the
                // installer starts only if validation throws nothing.
                DownloadStoragePluginInstaller(message.PluginInstallerAddress, StoragePluginInstallerPath);
                ValidateExeCertificate(StoragePluginInstallerPath);
                StartPluginInstaller(StoragePluginInstallerPath);
            }
            catch (Exception e)
            {
                // Only the exception message is sent to the service, and the return skips
                // SetCompleted.
                _commandsServiceChannel.Value.SetFailed(message.CommandId, e.Message);
                return;
            }

            _commandsServiceChannel.Value.SetCompleted(message.CommandId);
        }

        /// <summary>
        /// Starts silent installation of Storage plugin using windows installer.
        /// </summary>
        /// <param name="pluginInstallerPath">Storage plugin installer path.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As designed")]
        protected static void StartPluginInstaller(string pluginInstallerPath)
        {
            Logger.Debug(string.Format(
                CultureInfo.InvariantCulture,
                "Starting {0} Plugin installer...",
                pluginInstallerPath));

            // UseShellExecute set to false runs the downloaded file directly as a process, passing
            // it the /silent argument.
            var processInfo = new System.Diagnostics.ProcessStartInfo
                                  {
                                      CreateNoWindow = false,
                                      UseShellExecute = false,
                                      FileName = pluginInstallerPath,
                                      WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                                      Arguments = "/silent",
                                  };
            try
            {
                // The process is started but not waited on, so the method returns once the launch
                // itself succeeds, and the command is then marked completed without the
                // installer's exit code.
                System.Diagnostics.Process.Start(processInfo);
                Logger.Debug(string.Format(CultureInfo.InvariantCulture, "Waiting for Plugin installer..."));
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown so that HandleMessage reports it to the service
                // as the command's failure.
                Logger.ErrorException(
                    ex,
                    string.Format(CultureInfo.InvariantCulture, "Could not update Plugin."));

                throw;
            }
        }

        /// <summary>
        /// Downloads Storage plugin installer from a given address to a given path.
        /// </summary>
        /// <param name="storagePluginInstallerAddress">Storage plugin installer address.</param>
        /// <param name="pluginInstallerPath">Storage plugin installer path.</param>
        protected static void DownloadStoragePluginInstaller(
            string storagePluginInstallerAddress,
            string pluginInstallerPath)
        {
            Logger.Debug(string.Format(
                CultureInfo.InvariantCulture,
                "Downloading Plugin installer from URL {0}.",
                storagePluginInstallerAddress));

            // The target folder is created if it is missing, so DownloadFile has somewhere to
            // write.
            var dirName = Path.GetDirectoryName(pluginInstallerPath);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            using (var client = new WebClient())
            {
                client.Headers["User-Agent"] = "Fabrikam Storage Plugin";
                // DownloadFile blocks until the whole file is written and replaces any file
                // already at the path.
                client.DownloadFile(storagePluginInstallerAddress, pluginInstallerPath);
            }

            Logger.Debug(string.Format(
                CultureInfo.InvariantCulture,
                "Plugin installer from URL {0} downloaded.",
                storagePluginInstallerAddress));
        }

        /// <summary>
        /// Accepts the file only if its embedded signing certificate passes Verify and its subject
        /// name contains the expected common name. In every other case it throws an
        /// ArgumentException carrying the localized invalid-signature text.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "As designed")]
        protected static void ValidateExeCertificate(string filePath)
        {
            X509Certificate certificate = null;
            try
            {
                // CreateFromSignedFile throws when the file carries no signature, and the catch
                // below turns that into the same ArgumentException.
                certificate = X509Certificate.CreateFromSignedFile(filePath);
                using (var certificate2 = new X509Certificate2(certificate))
                {
                    if (!certificate2.Verify() ||
                        !certificate2.SubjectName.Name.Contains("CN=Fabrikam Corp"))
                    {
                        Logger.Error(string.Format(CultureInfo.InvariantCulture, CloudCommunicationLocalization.InvalidPluginInstallerSignature));
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, CloudCommunicationLocalization.InvalidPluginInstallerSignature));
                    }
                }
            }
            catch
            {
                // The bare catch also catches the ArgumentException thrown just above, so a
                // rejected certificate is logged twice and always surfaces as a new
                // ArgumentException.
                Logger.Error(string.Format(CultureInfo.InvariantCulture, CloudCommunicationLocalization.InvalidPluginInstallerSignature));
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, CloudCommunicationLocalization.InvalidPluginInstallerSignature));
            }
            finally
            {
                // The original certificate is disposed here because the X509Certificate2 built
                // from it is a separate object disposed by its own using.
                certificate?.Dispose();
            }
        }
    }
}
