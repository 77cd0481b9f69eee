using System;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// Builds agent clients from whatever the caller already has: a URI with or without
    /// credentials, an agent descriptor with or without an X.509 certificate, or a bare IP, port,
    /// basic password and scheme. Every overload returns the same IAgentClient contract, so callers
    /// handle all clients alike.
    /// </summary>
    public interface IAgentClientFactory
    {
        /// <summary>
        /// Creates IAgentClient for the given URI without providing credentials.
        /// </summary>
        Replay.Core.Contracts.Agents.IAgentClient Create(Uri uri);

        /// <summary>
        /// Creates IAgentClient for the given URI with given credentials.
        /// </summary>
        Replay.Core.Contracts.Agents.IAgentClient Create(Uri uri, Replay.Core.Contracts.Agents.AgentCredentials credentials);

        /// <summary>
        /// Creates IAgentClient for the given agentDescriptor and given X.509 certificate
        /// </summary>
        Replay.Core.Contracts.Agents.IAgentClient Create(Replay.Core.Contracts.Agents.AgentDescriptor agentDescriptor, X509Certificate2 certificate);

        /// <summary>
        /// Creates IAgentClient for the given agentDescriptor
        /// </summary>
        Replay.Core.Contracts.Agents.IAgentClient Create(Replay.Core.Contracts.Agents.AgentDescriptor agentDescriptor);

        /// <summary>
        /// Creates IAgentClient for the given IP, port, password and scheme. Scheme can be 'http' or 'https'
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "3#", Justification = "This is not URI, but scheme")]
        Replay.Core.Contracts.Agents.IAgentClient Create(string ip, uint port, string basicPassword, string uriScheme);
    }
}
