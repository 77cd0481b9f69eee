namespace Replay.Common.Contracts.Security
{
    /// <summary>
    /// Windows privileges a process may enable for a while (the names are the constants'
    /// "SeBackupPrivilege" and so on).
    /// </summary>
    public enum PrivilegeName
    {
        SE_BACKUP,
        SE_RESTORE,
        SE_MANAGE_VOLUME,
        SE_TAKE_OWNERSHIP
    }
}
