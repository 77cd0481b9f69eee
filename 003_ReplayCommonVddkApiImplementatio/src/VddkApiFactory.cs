using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// Creates <see cref="VddkApiManaged"/> instances on the library directory of the application settings.
    /// </summary>
    public class VddkApiFactory : IVddkApiFactory
    {
        public IVddkApi Create()
        {
            return new VddkApiManaged();
        }
    }
}
