using System.Collections.Generic;
using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

namespace Replay.Common.Implementation.DriverPackageValidation
{
    public class DriverPackageDescriptionBuilderFactory : IDriverPackageDescriptionBuilderFactory
    {
        public IDriverPackageDescriptionBuilder Create(IList<RawInfSection> sections, string infFilePath)
        {
            return new DriverPackageDescriptionBuilder(sections, infFilePath);
        }
    }
}
