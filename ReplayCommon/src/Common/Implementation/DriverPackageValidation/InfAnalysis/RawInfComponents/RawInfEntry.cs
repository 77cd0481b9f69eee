using System.Collections.Generic;

namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    /// <summary>
    /// One entry (logical line) of an .inf section: <c>key = value, value</c>, or only <c>value, value</c> (then the key is null).
    /// Quotes are removed from the values; string tokens (%name%) are left as they are.
    /// </summary>
    public class RawInfEntry
    {
        public RawInfEntry(string key, IList<string> values, int lineNumber)
        {
            Key = key;
            Values = values;
            LineNumber = lineNumber;
        }

        public string Key { get; private set; }

        public IList<string> Values { get; private set; }

        public int LineNumber { get; private set; }

        /// <summary>
        /// The value at <paramref name="index"/>, or null when the entry has fewer values.
        /// </summary>
        public string GetValue(int index)
        {
            return index < Values.Count ? Values[index] : null;
        }
    }
}
