using System.Collections.Generic;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    public interface IDriverPackageDescriptionBuilderFactory
    {
        IDriverPackageDescriptionBuilder Create(IList<RawInfSection> sections, string infFilePath);
    }
}
