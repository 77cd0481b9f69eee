/*
 * Makes a blob manager bound to one Azure account's credentials and to a cancellation token that
 * its operations observe.
 */
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public interface IWindowsAzurePageBlobManagerFactory
    {
        IWindowsAzurePageBlobManager Create(WindowsAzureCredentials credentials, CancellationToken cancellationToken);
    }
}
