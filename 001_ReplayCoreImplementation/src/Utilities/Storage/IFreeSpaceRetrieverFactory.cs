/*
 * Picks how free space is read: over an SSH session on Linux, through the Windows API, or from an
 * ESXi server.
 */
using Replay.Common.SSHClient;

namespace Replay.Core.Implementation.Utilities.Storage
{
    public interface IFreeSpaceRetrieverFactory
    {
        IFreeSpaceRetriever CreateLinuxSshRetriever(SshSessionParameters sshSessionParameters);
        IFreeSpaceRetriever CreateWinApiRetriever();
        IFreeSpaceRetriever CreateEsxiRetriever(EsxServerFreeSpaceRetrievalInfo serverInfo);
    }
}
