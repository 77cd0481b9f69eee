/*
 * Declares listing INF file paths for a given unpacked archive directory.
 */
using System.Collections.Generic;

namespace Replay.Core.Implementation.BootCdBuilder.DriverPackageHandling.DriverPackageUnpacking
{
    public interface IInfFileProvider
    {
        IEnumerable<string> GetInfFiles(string unpackedArchiveDirectory);
    }
}
