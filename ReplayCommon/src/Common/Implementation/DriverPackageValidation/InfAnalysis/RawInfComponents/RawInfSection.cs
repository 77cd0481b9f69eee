using System.Collections.Generic;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    /// <summary>
    /// A section of an .inf file: its name (without brackets) and its entries in the order written.
    /// </summary>
    public class RawInfSection
    {
        public RawInfSection(string name)
        {
            Name = name;
            Entries = new List<RawInfEntry>();
        }

        public string Name { get; private set; }

        public IList<RawInfEntry> Entries { get; private set; }
    }
}
