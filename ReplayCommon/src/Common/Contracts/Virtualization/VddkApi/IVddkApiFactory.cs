using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// Creates the virtual disk library API that a virtual machine client uses.
    /// </summary>
    public interface IVddkApiFactory
    {
        IVddkApi Create();
    }
}
