/*
 * Creates core clients for a URI, either without credentials or with CoreCredentials. It also
 * returns the default ClientTimeoutSettings through a method rather than a property.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Client;
using Replay.Core.Contracts.Cores;
using WCFClientBase;

namespace Replay.Core.Implementation.Cores
{
	public interface ICoreClientFactory
	{
		ICoreClient Create(Uri uri);

		ICoreClient Create(Uri uri, CoreCredentials credentials);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This reads from the registry and may not be cheap")]
		ClientTimeoutSettings GetDefaultTimeoutSettings();
	}
}
