/*
 * Validates and converts volume image id strings among three formats: "volume:epoch",
 * "agent#volume:epoch" and "repository#agent#volume:epoch", each GUID being 8-4-4-4-12. Converting
 * to a shorter format keeps the trailing GUIDs and drops leading ones. Converting to a longer
 * format fills the missing leading GUIDs from the arguments. An id already in the target format is
 * returned unchanged, and one in none of the formats raises ArgumentException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public static class VolumeImageIdGenerator
    {
        /// <summary>
        /// \w matches letters, digits and underscore, not only hex, so a group can pass the pattern
        /// and still make Guid.Parse throw FormatException later. It never matches '#' or ':', so
        /// an id can match at most one of the three patterns.
        /// </summary>
        private const string RuleUuidV4WithE = "([\\w]{8}-[\\w]{4}-[\\w]{4}-[\\w]{4}-[\\w]{12})";
        /// <summary>
        /// Any run of digits passes; a value above uint.MaxValue (4294967295) makes uint.Parse
        /// throw OverflowException during conversion.
        /// </summary>
        private const string RuleU32 = "(\\d+)";

        /// <summary>
        /// Groups: 1 volume, 2 epoch. Each property read builds a new Regex, so every check
        /// re-parses the pattern.
        /// </summary>
        private static Regex Pattern53X
        {
            get
            {
                return new Regex("^" + RuleUuidV4WithE + ":" + RuleU32 + "$");
            }
        }

        /// <summary>
        /// Groups: 1 agent, 2 volume, 3 epoch.
        /// </summary>
        private static Regex Pattern54X
        {
            get
            {
                return new Regex("^" + RuleUuidV4WithE + "#" + RuleUuidV4WithE + ":" + RuleU32 + "$");
            }
        }

        /// <summary>
        /// Groups: 1 repository, 2 agent, 3 volume, 4 epoch.
        /// </summary>
        private static Regex Pattern60X
        {
            get
            {
                return new Regex("^" + RuleUuidV4WithE + "#" + RuleUuidV4WithE + "#" + RuleUuidV4WithE + ":" + RuleU32 + "$");
            }
        }

        /// <summary>
        /// True if the id matches any of the three anchored patterns; a null id makes Regex throw
        /// ArgumentNullException.
        /// </summary>
        public static bool IsValidFormat(string volumeImageId)
        {
            return (Pattern60X.IsMatch(volumeImageId) || Pattern54X.IsMatch(volumeImageId) || Pattern53X.IsMatch(volumeImageId));
        }

        /// <summary>
        /// Example: "R#A#V:7" and "A#V:7" both become "V:7". A converted id is regenerated from
        /// parsed GUIDs, so its GUID comes back in lowercase D form, while an id already in this
        /// format keeps its original casing.
        /// </summary>
        public static string ConvertTo53XFormat(string volumeImageId)
        {
            Match match = Pattern60X.Match(volumeImageId);
            if (match.Success)
            {
                Guid volumeId = Guid.Parse(match.Groups[3].Value);
                uint epochNumber = uint.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor53X(volumeId, epochNumber);
            }

            match = Pattern54X.Match(volumeImageId);
            if (match.Success)
            {
                Guid volumeId = Guid.Parse(match.Groups[2].Value);
                uint epochNumber = uint.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor53X(volumeId, epochNumber);
            }

            if (Pattern53X.IsMatch(volumeImageId))
            {
                return volumeImageId;
            }

            string error = String.Format(CultureInfo.InvariantCulture, "Volume image id has incompatible format: '{0}'", volumeImageId);
            throw new ArgumentException(error);
        }

        /// <summary>
        /// Example: "R#A#V:7" becomes "A#V:7", keeping the id's own agent. "V:7" becomes
        /// "agentId#V:7". The agentId argument is used only for the short format.
        /// </summary>
        public static string ConvertTo54XFormat(string volumeImageId, Guid agentId)
        {
            Match match = Pattern60X.Match(volumeImageId);
            if (match.Success)
            {
                Guid vmAgentId = Guid.Parse(match.Groups[2].Value);
                Guid volumeId = Guid.Parse(match.Groups[3].Value);
                uint epochNumber = uint.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor54X(vmAgentId, volumeId, epochNumber);
            }

            if (Pattern54X.IsMatch(volumeImageId))
            {
                return volumeImageId;
            }

            match = Pattern53X.Match(volumeImageId);
            if (match.Success)
            {
                Guid volumeId = Guid.Parse(match.Groups[1].Value);
                uint epochNumber = uint.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor54X(agentId, volumeId, epochNumber);
            }

            string error = String.Format(CultureInfo.InvariantCulture, "Volume image id has incompatible format: '{0}'", volumeImageId);
            throw new ArgumentException(error);
        }

        /// <summary>
        /// Example: "A#V:7" becomes "repositoryId#A#V:7", and "V:7" becomes
        /// "repositoryId#agentId#V:7". Arguments never replace GUIDs already in the id.
        /// </summary>
        public static string ConvertTo60XFormat(string volumeImageId, Guid agentId, Guid repositoryId)
        {
            if (Pattern60X.IsMatch(volumeImageId))
            {
                return volumeImageId;
            }

            Match match = Pattern54X.Match(volumeImageId);
            if (match.Success)
            {
                Guid vmAgentId = Guid.Parse(match.Groups[1].Value);
                Guid volumeId = Guid.Parse(match.Groups[2].Value);
                uint epochNumber = uint.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor60X(repositoryId, vmAgentId, volumeId, epochNumber);
            }

            match = Pattern53X.Match(volumeImageId);
            if (match.Success)
            {
                Guid volumeId = Guid.Parse(match.Groups[1].Value);
                uint epochNumber = uint.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                return GenerateVolumeImageIdFor60X(repositoryId, agentId, volumeId, epochNumber);
            }

            string error = String.Format(CultureInfo.InvariantCulture, "Volume image id has incompatible format: '{0}'", volumeImageId);
            throw new ArgumentException(error);
        }

        /// <summary>
        /// Guid formats with its default hyphenated lowercase form, and the epoch as invariant
        /// decimal digits, so the result matches the short pattern.
        /// </summary>
        public static string GenerateVolumeImageIdFor53X(Guid volumeId, uint epochNumber)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}:{1}", volumeId, epochNumber);
        }

        public static string GenerateVolumeImageIdFor54X(Guid agentId, Guid volumeId, uint epochNumber)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}#{1}:{2}", agentId, volumeId, epochNumber);
        }

        public static string GenerateVolumeImageIdFor60X(Guid repositoryId, Guid agentId, Guid volumeId, uint epochNumber)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}:{3}", repositoryId, agentId, volumeId, epochNumber);
        }
    }
}
