/*
 * Checks machine requests against the agents and repositories the Core currently knows, before
 * they are acted on. Most checks start with ValidateDescriptor, so the later steps can use HostUri
 * without a null test, and check cancellation once after it. The self-protection check compares a
 * request's names with a set that GetCoreIdentifiers builds fresh from the machine name, the
 * loopback names and the Core's metadata. Display names of both protected and replicated machines
 * go through ValidateAgentDisplayName. CleanAddProtectedAgentsRequest runs the descriptor and
 * self-protection checks on a whole batch and returns the failures as a list instead of throwing.
 */
namespace Replay.Core.Implementation.Agents
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Replay.Common.Contracts.CollectionDataContracts;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Clusters;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.Transfer;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// The checks made before a machine is added, renamed, paused or given new credentials. Each
    /// check throws with a message for the user when it fails.
    /// </summary>
    public class AgentsValidationHelper : IAgentsValidationHelperInternal
    {
        /// <summary>
        /// A display name of 64 characters passes and one of 65 fails.
        /// </summary>
        private const int MaxDisplayNameLength = 64;
        /// <summary>
        /// Nine characters that ValidateAgentDisplayName rejects anywhere in a display name.
        /// </summary>
        private static readonly char[] InvalidDisplayNameChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAgentsProvider _agentsProvider;
        private readonly IRepositoriesProvider _repositoriesProvider;
        private readonly ICoreMetadataService _coreMetadataService;
        private readonly IWhiteLabelingService _whiteLabelingService;

        public AgentsValidationHelper(IAgentsProvider agentsProvider, IRepositoriesProvider repositoriesProvider,
            ICoreMetadataService coreMetadataService, IWhiteLabelingService whiteLabelingService)
        {
            _agentsProvider = agentsProvider;
            _repositoriesProvider = repositoriesProvider;
            _coreMetadataService = coreMetadataService;
            _whiteLabelingService = whiteLabelingService;
        }

        /// <summary>
        /// New metadata credentials are tried on the machine; the machine rejects bad ones. An
        /// offline machine throws <see cref="AgentIsOfflineException"/>, so its credentials can be
        /// checked later.
        /// </summary>
        public void CheckAgentMetadataCredentials(IProtectedAgent agent, MetadataCredentials newMetadataCredentials, MetadataCredentials oldMetadataCredentials)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            if (newMetadataCredentials == null)
            {
                // The null test comes before the reachability test, so with no new credentials
                // even an offline machine passes.
                return;
            }

            if (!agent.IsReachable())
            {
                // Reachability is checked before any call to the agent, so an offline machine
                // gives AgentIsOfflineException rather than being reported as having bad
                // credentials.
                throw new AgentIsOfflineException(AgentsLocalization.CannotValidateAgentCredentialsAgentIsOffline);
            }

            try
            {
                agent.GetAgentClient().VerifyCredentials(newMetadataCredentials);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // The filter lets cancellation pass through as it is; any other failure of the
                // check becomes InvalidCredentialsException, with the original as its inner
                // exception.
                throw new InvalidCredentialsException(AgentsLocalization.InvalidMetadataCredentials, exception);
            }
        }

        /// <summary>
        /// Machines that read all application metadata with one account get that account for
        /// every application whose own credentials are not set, so the stored credentials keep
        /// working for them.
        /// </summary>
        public void VerifyOldAgentsMetadataCredentials(MetadataCredentials metadataCredentials, AgentFeatures agentFeatures)
        {
            if (metadataCredentials == null || metadataCredentials.DefaultCredentials == null)
            {
                return;
            }

            // The object passed in is changed in place: only a missing Exchange account is filled
            // from the default one, and an Exchange account already set is kept.
            if (metadataCredentials.ExchangeCredentials == null)
            {
                metadataCredentials.ExchangeCredentials = metadataCredentials.DefaultCredentials;
            }
        }

        public void ValidateAgentCreationParameters(AgentDescriptor agentDescriptor, AgentProtectionStorageConfiguration storageConfiguration, CancellationToken cancellationToken)
        {
            ValidateDescriptor(agentDescriptor);
            cancellationToken.ThrowIfCancellationRequested();

            // HostName may be null or blank here; ValidateSelfProtectRestriction skips such
            // entries and still checks the host of the address.
            ValidateSelfProtectRestriction(new StringCollection { agentDescriptor.HostName, agentDescriptor.HostUri.Host });

            var existing = _agentsProvider.ProtectedAgents.FindByHostUri(agentDescriptor.HostUri);
            // An agent already protected at the same address fails the check only when it is a
            // different machine, so validating a machine against its own entry passes.
            if (existing != null && existing.Id != agentDescriptor.Id)
            {
                throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentIsExists, agentDescriptor.HostName ?? agentDescriptor.HostUri.Host));
            }

            ValidateAgentDisplayName(agentDescriptor.Id, agentDescriptor.DisplayName);

            // A missing storage configuration or Guid.Empty as the repository id skips the
            // repository check.
            if (storageConfiguration != null && storageConfiguration.RepositoryId != Guid.Empty
                && !_repositoriesProvider.AllRepositories.ContainsKey(storageConfiguration.RepositoryId))
            {
                throw new ArgumentException(AgentsLocalization.SpecifiedRepositoryIdDoesNotExist);
            }
        }

        public void ValidateAgentCreationParametersForDeploy(AgentDescriptor agentDescriptor, CancellationToken cancellationToken)
        {
            ValidateDescriptor(agentDescriptor);
            cancellationToken.ThrowIfCancellationRequested();

            // Deploying needs a user name and a password on the descriptor; unlike creation, it
            // does not look for duplicate machines, display names or repositories.
            if (agentDescriptor.Credentials == null || string.IsNullOrEmpty(agentDescriptor.Credentials.UserName)
                || string.IsNullOrEmpty(agentDescriptor.Credentials.PasswordDecrypted))
            {
                throw new ArgumentException(AgentsLocalization.BlankUserNameOrPasswordError);
            }

            ValidateSelfProtectRestriction(new StringCollection { agentDescriptor.HostName, agentDescriptor.HostUri.Host });
        }

        public ClusterPairingCheckResult ValidateClusterProtectionAbility(AgentDescriptor agentDescriptor, CancellationToken cancellationToken)
        {
            ValidateDescriptor(agentDescriptor);
            cancellationToken.ThrowIfCancellationRequested();

            // A cluster counts as already protected when its address or its host name matches; a
            // null or empty host name never matches by name.
            if (_agentsProvider.ClusterAgents.FindByHostUri(agentDescriptor.HostUri) != null
                || _agentsProvider.ClusterAgents.FindByHostName(agentDescriptor.HostName) != null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(CultureInfoOf(), AgentsLocalization.ClusterAlreadyProtectedTemplate,
                    agentDescriptor.DisplayName, _whiteLabelingService.WhiteLabelingInfo.CoreProductName));
            }

            return new ClusterPairingCheckResult();
        }

        /// <summary>
        /// None of the given names or addresses may be those of the Core itself.
        /// </summary>
        public void ValidateSelfProtectRestriction(StringCollection agentsIdentifiers)
        {
            if (agentsIdentifiers == null)
            {
                return;
            }

            var coreIdentifiers = GetCoreIdentifiers();
            // Blank entries are skipped and the rest trimmed, and the set compares without case,
            // so " LOCALHOST " matches "localhost" and is refused.
            if (agentsIdentifiers.Where(x => !string.IsNullOrWhiteSpace(x)).Any(x => coreIdentifiers.Contains(x.Trim())))
            {
                throw new InvalidOperationException(AgentsLocalization.SelfProtectionAttempt);
            }
        }

        public void ValidateReplicatedAgentCreationParameters(Guid agentId, string displayName, Guid repositoryId)
        {
            // An agent that is already replicated is refused before the protected test, so an id
            // found in both collections reports the replication error.
            if (_agentsProvider.ReplicatedAgents.ContainsKey(agentId))
            {
                throw new InvalidOperationException(AgentsLocalization.TheAgentIsAlreadyReplicated);
            }

            if (_agentsProvider.ProtectedAgents.ContainsKey(agentId))
            {
                throw new InvalidOperationException(AgentsLocalization.AgentForReplicationAlreadyProtected);
            }

            ValidateAgentDisplayName(agentId, displayName);

            if (repositoryId != Guid.Empty && !_repositoriesProvider.AllRepositories.ContainsKey(repositoryId))
            {
                throw new ArgumentException(AgentsLocalization.SpecifiedRepositoryIdDoesNotExist);
            }
        }

        /// <summary>
        /// A display name is not blank, has no characters that files and reports cannot hold, and
        /// no other machine of the Core has it (ignoring case).
        /// </summary>
        public void ValidateAgentDisplayName(Guid agentId, string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException(AgentsLocalization.DisplayNameIsBlank);
            }

            // Length is counted after the blank test, on the untrimmed name.
            if (displayName.Length > MaxDisplayNameLength || displayName.IndexOfAny(InvalidDisplayNameChars) >= 0)
            {
                throw new ArgumentException(AgentsLocalization.DisplayNameIsInvalid);
            }

            // All known agents are searched, recovery points backup agents included, and an agent
            // that matches its own name passes, so renaming "srv" to "SRV" on the same id is
            // allowed.
            var sameName = _agentsProvider.AllKnownAgents.FindByDisplayName(displayName);
            if (sameName != null && sameName.Id != agentId)
            {
                throw new ArgumentException(AgentsLocalization.DisplayNameIsUsed);
            }
        }

        public void ValidateBatchAgentsProtectionChangedRequest(BatchAgentsProtectionChangedRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request), AgentsLocalization.ObjectCannotBeNull);
            }

            if (request.AgentIds == null || !request.AgentIds.Any())
            {
                throw new ArgumentException(AgentsLocalization.AgentsNotFound);
            }

            // Only a pause for a period needs an interval, and it must be positive: a zero or
            // missing interval fails, while other pause types ignore the interval.
            if (request.PauseType == ProtectionPauseType.ForPeriod && (!request.PauseInterval.HasValue || request.PauseInterval.Value <= TimeSpan.Zero))
            {
                throw new ArgumentException(AgentsLocalization.ObjectCannotBeTheValue);
            }
        }

        /// <summary>
        /// Requests that fail the creation checks are taken out of the batch; their errors are
        /// returned so the rest of the batch can go on.
        /// </summary>
        public IEnumerable<Exception> CleanAddProtectedAgentsRequest(AddProtectedAgentsRequest addProtectedAgentsRequest, CancellationToken cancellationToken)
        {
            var exceptions = new List<Exception>();
            if (addProtectedAgentsRequest == null || addProtectedAgentsRequest.AddAgentRequestCollection == null)
            {
                return exceptions;
            }

            // The loop walks a copy, so removing failed requests from the original collection does
            // not break the enumeration.
            foreach (var addAgentRequest in addProtectedAgentsRequest.AddAgentRequestCollection.ToList())
            {
                // Cancellation ends the method by throwing; requests already removed stay removed.
                cancellationToken.ThrowIfCancellationRequested();
                // Only argument and invalid-operation errors are collected, among them the
                // ArgumentNullException for a missing descriptor; any other exception leaves the
                // method.
                try
                {
                    ValidateDescriptor(addAgentRequest.Descriptor);
                    ValidateSelfProtectRestriction(new StringCollection { addAgentRequest.Descriptor.HostName, addAgentRequest.Descriptor.HostUri.Host });
                }
                catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException)
                {
                    Logger.Warn("Machine '{0}' is left out of the batch: {1}", addAgentRequest.Descriptor == null ? string.Empty : addAgentRequest.Descriptor.DisplayName, exception.Message);
                    addProtectedAgentsRequest.AddAgentRequestCollection.Remove(addAgentRequest);
                    exceptions.Add(exception);
                }
            }

            return exceptions;
        }

        private static void ValidateDescriptor(AgentDescriptor agentDescriptor)
        {
            if (agentDescriptor == null)
            {
                throw new ArgumentNullException(nameof(agentDescriptor), AgentsLocalization.ObjectCannotBeNull);
            }

            // A descriptor passes here once it and its address exist; names and credentials are
            // checked by the callers that need them.
            if (agentDescriptor.HostUri == null)
            {
                throw new ArgumentException(AgentsLocalization.InvalidHostNameFormatFound);
            }
        }

        private static System.Globalization.CultureInfo CultureInfoOf()
        {
            // Falls back to the thread's current culture when the localization has none set.
            return AgentsLocalization.Culture ?? System.Globalization.CultureInfo.CurrentCulture;
        }

        private HashSet<string> GetCoreIdentifiers()
        {
            // Built anew on each call from the loopback names, this machine's name and the Core's
            // metadata, with case ignored in every lookup.
            var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "localhost", "127.0.0.1", "::1", Environment.MachineName };
            var basic = _coreMetadataService.GetCurrentBasic();
            if (!string.IsNullOrEmpty(basic.HostName))
            {
                identifiers.Add(basic.HostName);
                // The first label of the host name is added too, so for core.example.local both
                // the full name and "core" are refused.
                identifiers.Add(basic.HostName.Split('.')[0]);
            }

            // Read with CancellationToken.None, so the caller's cancellation does not reach this
            // metadata call.
            var metadata = _coreMetadataService.GetCurrent(CancellationToken.None);
            if (metadata.IPAddresses != null)
            {
                // Each IP address of the Core is added as text, in the form the metadata gives it.
                identifiers.UnionWith(metadata.IPAddresses.Select(x => x.Address));
            }

            return identifiers;
        }
    }
}
