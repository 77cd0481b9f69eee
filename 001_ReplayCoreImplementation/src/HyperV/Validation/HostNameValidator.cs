/*
 * Fails validation when a host name cannot be resolved through DNS, turning the resolver's socket
 * error into a HyperVException with a localized message. Validate runs the static check on the
 * name given to the constructor.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.HyperV.Validation
{
    /// <summary>
    /// HostNameValidator validator.
    /// </summary>
    public class HostNameValidator : ValidatorBase
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly string _hostName;

        /// <summary>
        /// Initializes a new instance of the <see cref="HostNameValidator"/> class.
        /// </summary>
        /// <param name="hostName">Host name.</param>
        public HostNameValidator(string hostName)
        {
            _hostName = hostName;
        }

        /// <inheritdoc/>
        public override void Validate()
        {
            ValidateDnsRecord(_hostName);
        }

        /// <summary>
        /// Validate dns record
        /// </summary>
        /// <param name="hostName"></param>
        public static void ValidateDnsRecord(string hostName)
        {
            try
            {
#pragma warning disable RP001 // Invalid usage of System.Net.Dns.GetHostAddresses method
#pragma warning disable CA1806 // Do not ignore method results
                // The returned addresses are discarded, because only whether resolution throws
                // matters. Arguments the resolver rejects, such as a null name, raise exceptions
                // other than SocketException and pass through uncaught.
                Dns.GetHostAddresses(hostName);
#pragma warning restore CA1806 // Do not ignore method results
#pragma warning restore RP001 // Invalid usage of System.Net.Dns.GetHostAddresses method
            }
            catch (SocketException ex)
            {
                _logger.WarnException(ex, "Can not resolve hostname {0}.", hostName);
                // The socket error survives only in the warning log. The thrown exception has no
                // inner exception and is formatted with the virtualization localization culture.
                throw new HyperVException(SafeFormatter.Format(Common.Implementation.Virtualization.VirtualizationLocalization.Culture, HyperVLocalization.HostNameResolveError, hostName));
            }
        }
    }
}
