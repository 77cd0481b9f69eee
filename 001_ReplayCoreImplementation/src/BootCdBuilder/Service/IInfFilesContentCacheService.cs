/*
 * Declares a cache mapping an INF file to its driver file paths, filled through Put.
 */
using System.Collections.Generic;

namespace Replay.Core.Implementation.BootCdBuilder.Service
{
    public interface IInfFilesContentCacheService
    {
        void Put(string infFile, IEnumerable<string> driverFiles);

        IEnumerable<string> GetDriverPathsFor(string infFile);
    }
}
