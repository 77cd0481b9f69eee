/*
 * Names each script a person may place to run around a job, with the Description of each member
 * holding its file name. The members have no explicit numbers, so they count up from
 * PreTransferScript at 0 to GetMachineStatusScript at 16.
 */
using System.ComponentModel;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// The scripts a person may put in place to run around a job (a file of the name with ".ps1", the description of
    /// each member).
    /// </summary>
    public enum ScriptName
    {
        /// <summary>
        /// The file name lives in the Description text, so renaming a member leaves the file name
        /// unchanged unless the text is edited too.
        /// </summary>
        [Description("PreTransferScript.ps1")]
        PreTransferScript = 0,
        [Description("PostTransferScript.ps1")]
        PostTransferScript,
        [Description("PreExport.ps1")]
        PreExport,
        [Description("PostExport.ps1")]
        PostExport,
        [Description("PreNightlyJobScript.ps1")]
        PreNightlyJobScript,
        [Description("PostNightlyJobScript.ps1")]
        PostNightlyJobScript,
        [Description("NightlyAttachabilityPrescript.ps1")]
        NightlyAttachabilityPrescript,
        [Description("NightlyAttachabilityPostscript.ps1")]
        NightlyAttachabilityPostscript,
        [Description("ExchangePrescript.ps1")]
        ExchangePrescript,
        [Description("ExchangePostscript.ps1")]
        ExchangePostscript,
        [Description("BackupPreArchive.ps1")]
        BackupPreArchive,
        [Description("BackupPostArchive.ps1")]
        BackupPostArchive,
        [Description("BackupPreWritingSegment.ps1")]
        BackupPreWritingSegment,
        [Description("BackupPostWritingSegment.ps1")]
        BackupPostWritingSegment,
        [Description("OnO3ERollupStart.ps1")]
        OnO3ERollupStart,
        [Description("OnO3ERollupEnd.ps1")]
        OnO3ERollupEnd,
        /// <summary>
        /// Inserting a member above this line renumbers every member after the insertion point,
        /// this one from 16 to 17.
        /// </summary>
        [Description("GetMachineStatusScript.ps1")]
        GetMachineStatusScript,
    }
}
