namespace Replay.Core.Implementation.Encryption
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Parses a key name and tries to find duplicate parts of it.
    /// </summary>
    public class ReplicatedKeyNamesValidator : IReplicatedKeyNamesValidator
    {
        /// <summary>
        /// Scanning right to left with a lazy tail yields each " from host" segment, the last one
        /// first.
        /// </summary>
        private static readonly Regex KeySourceParsingRegex = new Regex(SafeFormatter.Format(CultureInfo.InvariantCulture, @"{0}.*?", FromString), RegexOptions.Compiled | RegexOptions.RightToLeft);

        private const string FromString = " from ";
        private const string AtLeastTwiceQuantifier = "{2,}";
        private const string RepeatingKeySourceRegexPattern = "({0}){1}$";

        /// <summary>
        /// Have the incoming key name return the hostname of the current key a second time.
        /// </summary>
        /// <param name="currentName">Name of the current key.</param>
        /// <param name="incomingName">Name of the key to be imported.</param>
        /// <returns>True/False if the host name is being returned for a second time</returns>
        public bool HasKeyNameRepeatingHostName(string currentName, string incomingName)
        {
            // Don't bother checking any further if these conditions aren't met
            if (!(currentName.Contains(FromString) && (currentName.Length < incomingName.Length)
                    && incomingName.StartsWith(currentName, StringComparison.Ordinal)))
            {
                // Only an incoming name that strictly extends the current one can repeat its
                // suffix. A null name throws here.
                return false;
            }

            string regexString = string.Empty;
            MatchCollection matchCollection = KeySourceParsingRegex.Matches(currentName);
            foreach (Match match in matchCollection)
            {
                // Prepending grows the suffix by one segment per pass. For "K from A from B" it is
                // " from B", then " from A from B".
                regexString = match.ToString() + regexString;

                // For example "( from B){2,}$", which matches "K from A from B from B".
                string parameterizedRegexString = SafeFormatter.Format(CultureInfo.InvariantCulture, RepeatingKeySourceRegexPattern, regexString, AtLeastTwiceQuantifier);

                if (Regex.IsMatch(incomingName, parameterizedRegexString))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
