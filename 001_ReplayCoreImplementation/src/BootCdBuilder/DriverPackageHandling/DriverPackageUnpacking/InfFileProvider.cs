using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Replay.Common.Contracts.BootCdBuilder.Exceptions;

namespace Replay.Core.Implementation.BootCdBuilder.DriverPackageHandling.DriverPackageUnpacking
{
    /// <summary>
    /// Finds the .inf files of an unpacked driver package (in every folder of it); a package without one is not a driver package.
    /// </summary>
    public class InfFileProvider : IInfFileProvider
    {
        public IEnumerable<string> GetInfFiles(string unpackedArchiveDirectory)
        {
            var infFiles = Directory.GetFiles(unpackedArchiveDirectory, "*", SearchOption.AllDirectories)
                .Where(x => string.Equals(Path.GetExtension(x), ".inf", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (infFiles.Count == 0)
            {
                throw new ArchiveStructureException(string.Format(CultureInfo.InvariantCulture, "The driver package unpacked to '{0}' holds no .inf file", unpackedArchiveDirectory));
            }

            return infFiles;
        }
    }
}
