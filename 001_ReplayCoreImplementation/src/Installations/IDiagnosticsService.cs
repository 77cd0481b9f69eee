namespace Replay.Core.Implementation.Installations
{
    /// <summary>
    /// Control of the running Core program itself.
    /// </summary>
    public interface IDiagnosticsService
    {
        /// <summary>
        /// Ends this Core program and starts it again with the same command line, so that every service
        /// reads its configuration anew (after a configuration restore).
        /// </summary>
        void RestartService();
    }
}
