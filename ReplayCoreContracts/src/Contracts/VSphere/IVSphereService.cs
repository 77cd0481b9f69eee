using System;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// The Core's connections to ESXi servers and vCenters (one pooled connection per server and login), and its
    /// settings for them.
    /// </summary>
    public interface IVSphereService : IConfigurableService<VSphereConfiguration>
    {
        /// <summary>
        /// The virtual disk library the Core reads virtual machines' disks with.
        /// </summary>
        IVddkApi VddkApi { get; }

        /// <summary>
        /// The connected server of an ESX agent (server or virtual machine): the host, port and login of its descriptor.
        /// </summary>
        IEsxServer GetEsxServer(AgentDescriptor agentDescriptor);

        IEsxServer GetEsxServer(string host, int port, string userName, string password);

        /// <summary>
        /// Drops a server from the pool and closes its connection (e.g. after its login's permissions changed).
        /// </summary>
        void RemoveCachedEsxServer(IEsxServer esxServer);

        /// <summary>
        /// True if the pooled connection of the agent's server still answers.
        /// </summary>
        bool IsEsxServerAccessible(AgentDescriptor agentDescriptor);

        EsxServerSummary GetEsxServerSummary(EsxServerSummaryRequest request);

        /// <summary>
        /// The transport modes to try for the disks of the agent's virtual machine; empty lets the library choose.
        /// </summary>
        string GetPreferredTransport(Guid agentId);
    }
}
