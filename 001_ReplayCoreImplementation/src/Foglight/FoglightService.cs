/*
 * Builds a link URL for an agent from the current configuration, or returns null when the
 * configuration fails its validity check or, for the Guid overload, when the id is not among the
 * known agents. Both public overloads lead to one private builder. It writes the configured view,
 * mode and token as query parameters, and adds type and uuid parameters for the two recognised
 * virtual machine agent kinds. UriBuilder then joins the scheme, host, port and path with that
 * query. CurrentConfiguration is read on each call, so a newly applied configuration takes effect
 * on the next URL built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Foglight;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Foglight
{
    public class FoglightService : ConfigurableService<FoglightConfiguration>, IFoglightService
    {
        public const string FoglightServiceConfigurationName = "Foglight";

        private const string ViewIdKey = "viewId";
        private const string ModeKey = "mode";
        private const string AuthenticationTokenKey = "authToken";
        private const string TypeKey = "type";
        private const string UuidKey = "uuid";
        private const string VCenterKey = "vCenter";
        private const string VmWareType = "VMWARE";
        private const string HyperVType = "HYPERV";

        private readonly IAgentsProvider _agentsProvider;

        public FoglightService(IConfigurationService configurationService, IAgentsProvider agentsProvider)
            : base(configurationService, FoglightServiceConfigurationName, false)
        {
            _agentsProvider = agentsProvider;
        }

        public string GetUrlForAgent(Guid agentId)
        {
            IAgent agent;
            // An unknown id yields null rather than an exception, the same result an invalid
            // configuration gives.
            if(!((IReadOnlyDictionary<Guid, IAgent>)_agentsProvider.AllAgents).TryGetValue(agentId, out agent))
            {
                return null;
            }
            
            return GetUrlForAgentInternal(agent);
        }

        public string GetUrlForAgent(IAgent agent)
        {
            return GetUrlForAgentInternal(agent);
        }

        protected override void ApplyConfiguration(FoglightConfiguration oldConfiguration,
                                                  FoglightConfiguration newConfiguration)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private string GetUrlForAgentInternal(IAgent agent)
        {
            if (!FoglightConfiguration.IsValid(CurrentConfiguration))
            {
                return null;
            }

            // The query starts with '?' and every appended pair begins with '&'. So with view
            // 'v1', mode 'm' and no token, the query becomes '?&viewId=v1&mode=m'.
            var queryBuilder = new StringBuilder("?");

            AppendQuery(queryBuilder,ViewIdKey, CurrentConfiguration.View);
            AppendQuery(queryBuilder,ModeKey, CurrentConfiguration.Mode);
            AppendQuery(queryBuilder,AuthenticationTokenKey, CurrentConfiguration.AuthenticationToken);

            // The two agent kind checks are separate ifs, not else-if. An agent matching neither
            // gets only the configuration parameters.
            var esxVirtualMachineAgent = agent as IEsxVirtualMachineAgent;
            if (esxVirtualMachineAgent != null)
            {
                AppendQuery(queryBuilder,TypeKey, VmWareType);
                AppendQuery(queryBuilder, UuidKey, esxVirtualMachineAgent.VirtualMachineId);

                var esxServerAgent = esxVirtualMachineAgent.EsxServerAgent;
                // vCenter is added only when the owning server agent exists and is flagged as a
                // virtual center, taking that agent's descriptor host name.
                if (esxServerAgent != null && esxServerAgent.IsVirtualCenter)
                {
                    AppendQuery(queryBuilder,VCenterKey, ((IAgent)esxServerAgent).Descriptor.HostName);
                }
            }

            var hyperVVirtualMachineAgent = agent as IHyperVVirtualMachineAgent;
            if (hyperVVirtualMachineAgent != null)
            {
                AppendQuery(queryBuilder,TypeKey, HyperVType);
                AppendQuery(queryBuilder, UuidKey, hyperVVirtualMachineAgent.VirtualMachineId.ToString());
            }

            var url = CurrentConfiguration.IsHttpsScheme ? "https" : "http";

            // A null Port becomes -1, which UriBuilder treats as the scheme's default port, so no
            // port appears in the URL.
            var uriBuilder = new UriBuilder(url,
                                            CurrentConfiguration.Host,
                                            CurrentConfiguration.Port ?? -1,
                                            CurrentConfiguration.Path,
                                            queryBuilder.ToString());

            return uriBuilder.Uri.ToString();
        }

        private static void AppendQuery(StringBuilder queryBuilder, string key, string value)
        {
            // Null or empty values are dropped along with their key, so an unset token produces no
            // authToken parameter at all.
            if(string.IsNullOrEmpty(value))
            {
                return;
            }

            // EscapeDataString turns a space into %20 and escapes '&' and '=', so a value cannot
            // split or add pairs.
            queryBuilder.AppendFormat(CultureInfo.InvariantCulture, "&{0}={1}", key, Uri.EscapeDataString(value));
        }
    }
}
