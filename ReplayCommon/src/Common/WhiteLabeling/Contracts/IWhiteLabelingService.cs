using System.Collections.Generic;

namespace Replay.Common.WhiteLabeling.Contracts
{
    public interface IWhiteLabelingService
    {
        WhiteLabelingInfo WhiteLabelingInfo { get; }

        /// <summary>
        /// Placeholders of localized texts ("{CoreProductName}") with the names that replace them.
        /// </summary>
        IDictionary<string, string> PlaceholdersReplacements { get; }
    }
}
