namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Replay.Core.Contracts.RecoveryPoints.Components;

    /// <summary>
    /// The status of a recovery point as text for job summaries: the names of the status flags that
    /// are set, separated by '|' (the separator that the summaries use to add further tokens).
    /// </summary>
    public static class RecoveryPointsStatusString
    {
        private const string Separator = "|";

        public static string RecoveryPointsStatusToString(RecoveryPointStatus status)
        {
            if (status == RecoveryPointStatus.None)
            {
                return RecoveryPointStatus.None.ToString();
            }

            var names = new List<string>();
            foreach (RecoveryPointStatus flag in Enum.GetValues(typeof(RecoveryPointStatus)))
            {
                if (flag != RecoveryPointStatus.None && (status & flag) == flag)
                {
                    names.Add(flag.ToString());
                }
            }

            return string.Join(Separator, names.ToArray());
        }
    }
}
