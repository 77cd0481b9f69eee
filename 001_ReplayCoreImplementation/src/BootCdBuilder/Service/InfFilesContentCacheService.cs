using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.BootCdBuilder.Service
{
    /// <summary>
    /// The driver files of each .inf file validated for a boot CD (one instance for the Core), so that the injection
    /// can tell them without parsing the .inf file again.
    /// </summary>
    public class InfFilesContentCacheService : IInfFilesContentCacheService
    {
        private readonly ConcurrentDictionary<string, IList<string>> _driverFiles = new ConcurrentDictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);

        public void Put(string infFile, IEnumerable<string> driverFiles)
        {
            _driverFiles[infFile] = driverFiles.ToList();
        }

        /// <summary>
        /// The driver files of the .inf file, or null when it was not validated.
        /// </summary>
        public IEnumerable<string> GetDriverPathsFor(string infFile)
        {
            IList<string> driverFiles;
            return _driverFiles.TryGetValue(infFile, out driverFiles) ? driverFiles : null;
        }
    }
}
