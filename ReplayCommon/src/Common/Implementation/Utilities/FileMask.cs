using System.Text.RegularExpressions;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// File name masks with * and ?, matched without regard to case; no mask matches every name.
    /// </summary>
    public static class FileMask
    {
        public static Regex ToRegex(string mask)
        {
            var pattern = "^" + Regex.Escape(mask ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
