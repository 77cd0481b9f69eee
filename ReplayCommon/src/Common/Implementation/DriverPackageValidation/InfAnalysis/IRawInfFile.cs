using System;
using System.Collections.Generic;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// An .inf file read into its sections.
    /// </summary>
    public interface IRawInfFile : IDisposable
    {
        string Path { get; }

        IList<RawInfSection> Sections { get; }
    }
}
