/*
 * The licence state is never stored as such: each query re-reads the configuration and derives it
 * through IsLicensed, which asks IsGroupKeyAccepted, which keeps one per-key answer from the
 * product key check and the portal in _checkedGroupKey and _isCheckedGroupKeyAccepted.
 * ChangeGroupKey runs the same two checks before storing a key and seeds that answer. Each change
 * of the configuration is a read-modify-write under _sync, and the events are raised only after
 * the lock is released. Initialize starts the heartbeat timer that drives PhoneHome, and Dispose
 * stops it.
 */
namespace Replay.Core.Implementation.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;

    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;

    using Replay.Common.Contracts.ApplicationId;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Licensing.ProductKey;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Transfer;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// The licence of the Core. A group key is taken only after the licence portal accepted it;
    /// until then, and whenever the stored licence has expired, the Core is unlicensed: no key is
    /// specified and valid and no transfer is allowed. A stored key counts only when the product key
    /// check and the portal accept it, never by its stored validated flag (a restored or edited
    /// configuration). The heartbeat reports the Core and its agents to the portal once a day while
    /// phone home is enabled.
    /// </summary>
    public class LicenseService : ConfigurableService<LicenseConfiguration>, ILicenseService
    {
        /// <summary>
        /// Passed to the base class as the name under which this configuration is read and written.
        /// </summary>
        private const string LicenseConfigurationName = "LicenseConfiguration";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Period of the heartbeat timer once the first call has run.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromDays(1);

        /// <summary>
        /// The first heartbeat runs this long after Initialize.
        /// </summary>
        private static readonly TimeSpan FirstHeartbeatDelay = TimeSpan.FromMinutes(5);

        private readonly IPhoneHomeClientFactory _phoneHomeClientFactory;

        private readonly IHeartbeatBuilder _heartbeatBuilder;

        private readonly IApplicationIdService _coreIdService;

        private readonly IAgentsProvider _agentsProvider;

        private readonly IProductKeyValidator _productKeyValidator;

        /// <summary>
        /// Guards the per-key answer and every read-modify-write of the configuration, so two
        /// writers cannot overwrite each other's change with an older copy.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Null until Initialize and again after Dispose.
        /// </summary>
        private Timer _heartbeatTimer;

        /// <summary>
        /// The stored group key last checked by the product key check and the portal, and their answer.
        /// </summary>
        private string _checkedGroupKey;

        /// <summary>
        /// Valid only for the key in _checkedGroupKey; it starts false.
        /// </summary>
        private bool _isCheckedGroupKeyAccepted;

        public LicenseService(
            IConfigurationService configurationService,
            IPhoneHomeClientFactory phoneHomeClientFactory,
            IHeartbeatBuilder heartbeatBuilder,
            IApplicationIdService coreIdService,
            IAgentsProvider agentsProvider,
            IProductKeyValidator productKeyValidator)
            : base(configurationService, LicenseConfigurationName)
        {
            _phoneHomeClientFactory = phoneHomeClientFactory;
            _heartbeatBuilder = heartbeatBuilder;
            _coreIdService = coreIdService;
            _agentsProvider = agentsProvider;
            _productKeyValidator = productKeyValidator;
        }

        public event EventHandler<LicenseKeyChangedEventArgs> GroupKeyHasBeenChanged;

        public event EventHandler<PrivacyPolicyChangedEventArgs> PrivacyPolicyChanged;

        public bool IsKeySpecifiedAndValid
        {
            // Re-reads the configuration on each call; the first call after the stored key changed
            // contacts the portal and blocks until that check ends.
            get { return IsLicensed(ReadConfiguration()); }
        }

        public bool IsPhoneHomeEnable
        {
            get { return ReadConfiguration().IsPhoneHomeEnabled; }
        }

        public Guid GroupId
        {
            get { return ReadConfiguration().GroupId; }
        }

        public Guid CoreGuid
        {
            get
            {
                var configuration = ReadConfiguration();
                // Guid.Empty means no mapping is stored, so the id of this Core is used.
                return configuration.MappedCoreGuid.Equals(Guid.Empty) ? _coreIdService.CoreId : configuration.MappedCoreGuid;
            }
        }

        public IDictionary<Guid, Guid> DuplicatedAgentsMap
        {
            get
            {
                var map = ReadConfiguration().DuplicatedAgentsMap;
                // Returns a copy, so callers cannot change the stored map; a missing map gives an
                // empty dictionary.
                return map == null ? new Dictionary<Guid, Guid>() : new Dictionary<Guid, Guid>(map);
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            // The timer state is unused; PhoneHome runs on a timer thread and catches its own
            // failures.
            _heartbeatTimer = new Timer(state => PhoneHome(), null, FirstHeartbeatDelay, HeartbeatInterval);
        }

        public CoreLicenseInfo GetCoreLicenseInfo()
        {
            // Only the group key is filled in.
            return new CoreLicenseInfo { GroupKey = ReadConfiguration().GroupKey };
        }

        public AgentLicenseInfo GetAgentLicenseInfo(string agentId)
        {
            // Without a valid licence no agent is in a licensed state.
            var states = IsKeySpecifiedAndValid
                             ? AgentLicenseStates.Ok | AgentLicenseStates.CommunicationsReady
                             : AgentLicenseStates.None;
            return new AgentLicenseInfo { LicenseStates = states };
        }

        public PrivacyPolicy GetPrivacyPolicy()
        {
            return ReadConfiguration().PrivacyPolicy;
        }

        /// <summary>
        /// Sets the privacy policy and tells the listeners.
        /// </summary>
        public void SetPrivacyPolicy(PrivacyPolicy privacyPolicy)
        {
            lock (_sync)
            {
                var configuration = ReadConfiguration();
                // An unchanged policy, as compared by ==, is neither written nor announced.
                if (configuration.PrivacyPolicy == privacyPolicy)
                {
                    return;
                }

                configuration.PrivacyPolicy = privacyPolicy;
                WriteConfiguration(configuration);
            }

            // The handler is copied first so an unsubscribe between the check and the call cannot
            // leave it null; it is raised outside the lock, so listeners may call back into this
            // service.
            var handler = PrivacyPolicyChanged;
            if (handler != null)
            {
                handler(this, new PrivacyPolicyChangedEventArgs(privacyPolicy));
            }
        }

        public bool ValidateGroupKey(string groupKey)
        {
            var configuration = ReadConfiguration();
            // Exact ordinal match against the stored key, which ChangeGroupKey trimmed: " K" does
            // not match a stored "K".
            return IsLicensed(configuration) && string.Equals(configuration.GroupKey, groupKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// The key is first checked offline (an invalid key is refused with InvalidProductKeyException
        /// before any phone home); then the portal decides: the key is taken only when the portal
        /// accepts it. A refusal, or a portal that cannot be reached, leaves the licence as it was
        /// and is thrown to the caller.
        /// </summary>
        public ChangeGroupKeyResponse ChangeGroupKey(string groupKey)
        {
            if (string.IsNullOrWhiteSpace(groupKey))
            {
                // A whitespace-only key is refused the same way as null.
                throw new ArgumentNullException("groupKey");
            }

            // Stored trimmed: "  ABC " becomes "ABC".
            string newGroupKey = groupKey.Trim();
            // Runs outside the lock; its ProductType goes into the data sent to the portal.
            ProductKeyInfo productKeyInfo = _productKeyValidator.ValidateProductKey(newGroupKey, null);
            lock (_sync)
            {
                var configuration = ReadConfiguration();
                // Throws on refusal or a failed contact, so nothing below runs and the
                // configuration stays as it was.
                ValidateWithPortal(configuration, newGroupKey, productKeyInfo.ProductType);

                // Seeds the per-key answer so the next licence query does not contact the portal
                // again for this key.
                _checkedGroupKey = newGroupKey;
                _isCheckedGroupKeyAccepted = true;
                configuration.GroupKey = newGroupKey;
                configuration.IsGroupKeyValidated = true;
                configuration.LastPhoneHomeResult = PhoneHomeSessionResult.Success;
                // The round-trip "o" format in UTC, fixed by the invariant culture.
                configuration.LastContactTimestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                WriteConfiguration(configuration);
            }

            _logger.Info("The group key of the Core was changed.");
            var handler = GroupKeyHasBeenChanged;
            if (handler != null)
            {
                handler(this, new LicenseKeyChangedEventArgs(newGroupKey));
            }

            // The response carries no data; success is that no exception was thrown.
            return new ChangeGroupKeyResponse();
        }

        public bool IsTransferAllowed(TransferRequest request)
        {
            // The request is not examined; only the licence state decides.
            return IsKeySpecifiedAndValid;
        }

        public void AcknowledgeMasterReplicationLicenseInfo(Guid masterCoreId, ReplicationLicenseInfo replicationLicenseInfo)
        {
            if (replicationLicenseInfo == null)
            {
                return;
            }

            lock (_sync)
            {
                var configuration = ReadConfiguration();
                // An empty mapped id is not stored and leaves any earlier mapping in place.
                if (!replicationLicenseInfo.MappedCoreId.Equals(Guid.Empty))
                {
                    configuration.MappedMasterCoreIds[masterCoreId] = replicationLicenseInfo.MappedCoreId;
                }

                if (replicationLicenseInfo.MappedAgentIdsMap != null)
                {
                    foreach (var pair in replicationLicenseInfo.MappedAgentIdsMap)
                    {
                        // Entries for the agent ids in the map are set or overwritten; other
                        // entries are kept.
                        configuration.MappedReplicatedAgentIds[LicenseConfiguration.GetReplicatedAgentKey(masterCoreId, pair.Key)] = pair.Value;
                    }
                }

                // Written even when neither mapping changed anything.
                WriteConfiguration(configuration);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The field is cleared so a second Dispose skips the timer.
            if (disposing && _heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
                _heartbeatTimer = null;
            }

            base.Dispose(disposing);
        }

        private bool IsLicensed(LicenseConfiguration configuration)
        {
            // Checked in order: an empty key stops before any portal check, and a missing
            // expiration date never expires. Example: key "K" accepted but expiring yesterday
            // gives false.
            return !string.IsNullOrEmpty(configuration.GroupKey)
                   && IsGroupKeyAccepted(configuration)
                   && (!configuration.LicenseExpirationDate.HasValue || configuration.LicenseExpirationDate.Value > DateTime.UtcNow);
        }

        /// <summary>
        /// Whether the product key check and the portal accept the stored group key; each key is
        /// checked once, its answer kept until another key is stored.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A key that can't be checked is not accepted")]
        private bool IsGroupKeyAccepted(LicenseConfiguration configuration)
        {
            lock (_sync)
            {
                // A stored key that differs from the last one checked, such as after a
                // configuration restore, triggers a new check; an equal key reuses the kept
                // answer.
                if (!string.Equals(_checkedGroupKey, configuration.GroupKey, StringComparison.Ordinal))
                {
                    try
                    {
                        ProductKeyInfo productKeyInfo = _productKeyValidator.ValidateProductKey(configuration.GroupKey, null);
                        // This network call runs inside the lock, so concurrent licence queries
                        // wait for it.
                        ValidateWithPortal(configuration, configuration.GroupKey, productKeyInfo.ProductType);
                        _isCheckedGroupKeyAccepted = true;
                    }
                    catch (Exception exception)
                    {
                        _logger.WarnException(exception, "The stored group key was not accepted; the Core is unlicensed");
                        // Any failure, an unreachable portal included, counts as a refusal and is
                        // kept while the stored key stays the same in this instance.
                        _isCheckedGroupKeyAccepted = false;
                    }

                    // Set in both outcomes, so a refused key is not checked again on every query.
                    _checkedGroupKey = configuration.GroupKey;
                }

                return _isCheckedGroupKeyAccepted;
            }
        }

        private void ValidateWithPortal(LicenseConfiguration configuration, string groupKey, ProductType productType)
        {
            // A new client per check; it is closed in the finally block whatever happens.
            IPhoneHomeClient client = _phoneHomeClientFactory.Create();
            try
            {
                client.Open();
                CorePhoneHomeData coreData = _heartbeatBuilder.BuildCorePhoneHomeData(configuration, productType);
                // The return of the call is not used: only an exception tells a refusal or failure
                // apart.
                client.ValidateGroupKey(groupKey, coreData);
            }
            finally
            {
                CloseClient(client);
            }
        }

        private static void CloseClient(IPhoneHomeClient client)
        {
            // A client that never opened or is no longer open is not closed.
            if (client.State == CommunicationState.Opened)
            {
                client.Close();
            }
        }

        /// <summary>
        /// The heartbeat: reports the Core and its agents to the portal. A failed contact is
        /// logged and recorded; it never makes the Core licensed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The timer thread must survive")]
        private void PhoneHome()
        {
            LicenseConfiguration configuration = ReadConfiguration();
            // With phone home off or no key, nothing is sent and LastPhoneHomeResult is left
            // untouched.
            if (!configuration.IsPhoneHomeEnabled || string.IsNullOrEmpty(configuration.GroupKey))
            {
                return;
            }

            IPhoneHomeClient client = null;
            try
            {
                lock (_sync)
                {
                    // Re-read inside the lock, so a change written since the check above is kept.
                    configuration = ReadConfiguration();
                    // Written before the contact, so readers see the heartbeat as in progress
                    // while it runs.
                    configuration.LastPhoneHomeResult = PhoneHomeSessionResult.InProgress;
                    WriteConfiguration(configuration);
                }

                // No product key check runs here, so the product type is left undefined.
                CorePhoneHomeData coreData = _heartbeatBuilder.BuildCorePhoneHomeData(configuration, ProductType.Undefined);
                // One entry for each known agent, built before the client is created.
                AgentPhoneHomeData[] agentsData = _agentsProvider.AllKnownAgents.Values
                                                                 .Select(agent => _heartbeatBuilder.BuildAgentPhoneHomeData(configuration, agent))
                                                                 .ToArray();
                // A failure in any step, building the data included, lands in the catch block.
                client = _phoneHomeClientFactory.Create();
                client.Open();
                client.Heartbeat(configuration.GroupKey, coreData, agentsData);

                lock (_sync)
                {
                    // Re-read again, so changes written during the call, such as a new key, are
                    // not overwritten by the earlier copy.
                    configuration = ReadConfiguration();
                    configuration.LastPhoneHomeResult = PhoneHomeSessionResult.Success;
                    configuration.LastContactTimestamp = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    WriteConfiguration(configuration);
                }
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "The heartbeat to the licence portal failed");
                lock (_sync)
                {
                    configuration = ReadConfiguration();
                    // Only the result is recorded; IsLicensed does not read it, so the licence
                    // state stays as it was.
                    configuration.LastPhoneHomeResult = PhoneHomeSessionResult.Failed;
                    WriteConfiguration(configuration);
                }
            }
            finally
            {
                // The client is null when the failure came before it was created.
                if (client != null)
                {
                    CloseClient(client);
                }
            }
        }
    }
}
