/*
 * Checks over WMI that the Windows service named ClusSvc on a host exists and is in the Running
 * state, and throws ClusterServiceIsNotRunningException otherwise. The instance form stores the
 * host and credentials, and Validate forwards them to the static check. The static check can also
 * be called directly without building a validator.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Validation
{
    /// <summary>
    /// Cluster service validator.
    /// </summary>
    public class ClusterServiceValidator : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly string _hostName;
        private readonly string _userName;
        private readonly string _passwordDecrypted;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClusterServiceValidator"/> class.
        /// </summary>
        /// <param name="hostName">Host name.</param>
        /// <param name="userName">User name.</param>
        /// <param name="passwordDecrypted">Password decrypted.</param>
        /// <param name="wmiWrapperFactory">Wmi wrapper factory.</param>
        public ClusterServiceValidator(string hostName, string userName, string passwordDecrypted, IWmiWrapperFactory wmiWrapperFactory)
        {
            _hostName = hostName;
            _userName = userName;
            _passwordDecrypted = passwordDecrypted;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <inheritdoc/>
        public override void Validate()
        {
            ValidateClusterServiceRunning(_hostName, _userName, _passwordDecrypted, _wmiWrapperFactory);
        }

        /// <summary>
        /// Cluster service running validation
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exception")]
        public static void ValidateClusterServiceRunning(string hostName, string userName, string passwordDecrypted, IWmiWrapperFactory wmiWrapperFactory)
        {
            // Every failure inside this block is logged at trace level and rethrown as the
            // cluster-service exception, with the original kept as the inner exception. That
            // includes a failed connection and a wrapper that does not implement IWmiServices at
            // the cast.
            try
            {
                var wmiWrapper = wmiWrapperFactory.Create(hostName, userName, passwordDecrypted, false);
                var service = ((IWmiServices)wmiWrapper).GetServiceInfo("ClusSvc");
                if (service != null && service.State == State.Running)
                {
                    // Returning here, when the service is found and running, is the only way out
                    // without an exception.
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Cannot get cluster service state for {0}", hostName);
                throw new Common.Contracts.Exceptions.ClusterServiceIsNotRunningException(SafeFormatter.Format(CultureInfo.CurrentCulture, HyperVLocalization.ClusterServiceIsNotRunning, hostName), ex);
            }

            // Reached when the service is null or in any state other than Running. Unlike the
            // exception from the catch block, this one carries no inner exception.
            throw new Common.Contracts.Exceptions.ClusterServiceIsNotRunningException(SafeFormatter.Format(CultureInfo.CurrentCulture, HyperVLocalization.ClusterServiceIsNotRunning, hostName));
        }
    }
}
