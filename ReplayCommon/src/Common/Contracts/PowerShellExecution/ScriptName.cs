namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// The scripts a person may put in place to run around a job (a file of the name with ".ps1").
    /// </summary>
    public enum ScriptName
    {
        PreTransferScript = 0,
        PostTransferScript,
        PreExport,
        PostExport,
        PreNightlyJobScript,
        PostNightlyJobScript,
        NightlyAttachabilityPrescript,
        NightlyAttachabilityPostscript,
        ExchangePrescript,
        ExchangePostscript,
        BackupPreArchive,
        BackupPostArchive,
        BackupPreWritingSegment,
        BackupPostWritingSegment,
        OnO3ERollupStart,
        OnO3ERollupEnd,
        GetMachineStatusScript,
    }
}
