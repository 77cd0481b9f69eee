namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// The parts of the case id of an Exchange mountability check, which the jobs compatibility rules compare:
    /// PubliclyAccessibleId, IdSuffixSeparator and what the check covers (AllVolumes for a check of every volume).
    /// </summary>
    public static class ExchangeCheckCase
    {
        public const string PubliclyAccessibleId = "ExchangeMountabilityCheck";

        public const string IdSuffixSeparator = ":";

        public const string AllVolumes = "AllVolumes";
    }
}
