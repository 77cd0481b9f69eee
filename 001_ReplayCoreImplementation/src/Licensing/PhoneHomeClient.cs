/*
 * Calls a remote phone home service through a WCF ClientBase channel and exposes the contract's
 * operations as plain methods. Every constructor, whichever way it picks the endpoint, ends by
 * running the timeout adjustment. So each instance starts with operation, open, close, send and
 * receive timeouts of at least five minutes. Each service method hands its arguments to Channel
 * unchanged and returns the channel's result. Transport errors and service faults reach the caller
 * as whatever exceptions the channel raises. BaseUri derives a short scheme-and-host address from
 * the configured endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using GarneNor.LicensePortal.Security;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor;
using Replay.Logging;

namespace Replay.Core.Implementation.Licensing
{
    public class PhoneHomeClient : ClientBase<IPhoneHome>, IPhoneHome, IPhoneHomeClient
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Lower bound for every timeout. Timeouts already above it keep their configured values.
        /// </summary>
        private static readonly TimeSpan MinimumTimeout = TimeSpan.FromMinutes(5);

        public PhoneHomeClient()
        {
            AdjustClientTimeouts();
        }

        public PhoneHomeClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
            AdjustClientTimeouts();
        }

        public PhoneHomeClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
            AdjustClientTimeouts();
        }

        public PhoneHomeClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
            AdjustClientTimeouts();
        }

        public PhoneHomeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
            AdjustClientTimeouts();
        }

        /// <summary>
        /// Keeps only the scheme and DNS-safe host, dropping port, path and query. An https
        /// endpoint on host h, port 8443, with a service path yields a Uri of just https and h,
        /// which implies the default port.
        /// </summary>
        public Uri BaseUri => new Uri(string.Format(CultureInfo.InvariantCulture, "{0}://{1}", Endpoint.Address.Uri.Scheme, Endpoint.Address.Uri.DnsSafeHost));

        public HeartBeatResult Heartbeat(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData)
        {
            return Channel.Heartbeat(groupKey, coreData, agentsData);
        }

        /// <summary>
        /// Same call as Heartbeat with an extra array of hypervisor data, sent through the
        /// contract's V7 operation.
        /// </summary>
        public HeartBeatResult HeartbeatV7(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData, HypervisorPhoneHomeData[] hypervisorsData)
        {
            return Channel.HeartbeatV7(groupKey, coreData, agentsData, hypervisorsData);
        }

        public string GetFullKeyByToken(string token)
        {
            return Channel.GetFullKeyByToken(token);
        }

        public AddLicenseNumbersResult AddApplianceLicenseNumber(string email, string licenseNumber)
        {
            return Channel.AddApplianceLicenseNumber(email, licenseNumber);
        }

        public AddLicenseNumbersResult AttachAdditionalLicense(string key, LicenseNumbersData licenseNumbersData)
        {
            return Channel.AttachAdditionalLicense(key, licenseNumbersData);
        }

        public void ValidateGroupKey(string groupKey, CorePhoneHomeData coreData)
        {
            Channel.ValidateGroupKey(groupKey, coreData);
        }

        /// <summary>
        /// Raises a timeout to MinimumTimeout only when it is smaller, and logs a warning with the
        /// old and new values. A configured send timeout of one minute is logged and raised to five
        /// minutes. A ten-minute receive timeout stays untouched and is not logged.
        /// </summary>
        private void AdjustClientTimeouts()
        {
            // The operation timeout is read and set on the inner channel, while the other four are
            // set on Endpoint.Binding.
            if (MinimumTimeout > InnerChannel.OperationTimeout)
            {
                _logger.Warn(
                    "Phone home client operation timeout will be changed from '{0}' to '{1}'",
                    InnerChannel.OperationTimeout,
                    MinimumTimeout
                );
                InnerChannel.OperationTimeout = MinimumTimeout;
            }

            if (MinimumTimeout > Endpoint.Binding.OpenTimeout)
            {
                _logger.Warn(
                    "Phone home client open timeout will be changed from '{0}' to '{1}'",
                    Endpoint.Binding.OpenTimeout,
                    MinimumTimeout
                );
                Endpoint.Binding.OpenTimeout = MinimumTimeout;
            }

            if (MinimumTimeout > Endpoint.Binding.CloseTimeout)
            {
                _logger.Warn(
                    "Phone home client close timeout will be changed from '{0}' to '{1}'",
                    Endpoint.Binding.CloseTimeout,
                    MinimumTimeout
                );
                Endpoint.Binding.CloseTimeout = MinimumTimeout;
            }

            if (MinimumTimeout > Endpoint.Binding.SendTimeout)
            {
                _logger.Warn(
                    "Phone home client send timeout will be changed from '{0}' to '{1}'",
                    Endpoint.Binding.SendTimeout,
                    MinimumTimeout
                );
                Endpoint.Binding.SendTimeout = MinimumTimeout;
            }

            if (MinimumTimeout > Endpoint.Binding.ReceiveTimeout)
            {
                _logger.Warn(
                    "Phone home client receive timeout will be changed from '{0}' to '{1}'",
                    Endpoint.Binding.ReceiveTimeout,
                    MinimumTimeout
                );
                Endpoint.Binding.ReceiveTimeout = MinimumTimeout;
            }
        }
    }
}
