/*
 * Makes a new blob manager on each call; the manager's constructor rejects null credentials.
 */
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public class WindowsAzurePageBlobManagerFactory : IWindowsAzurePageBlobManagerFactory
    {
        public IWindowsAzurePageBlobManager Create(WindowsAzureCredentials credentials, CancellationToken cancellationToken)
        {
            return new WindowsAzurePageBlobManager(credentials, cancellationToken);
        }
    }
}
