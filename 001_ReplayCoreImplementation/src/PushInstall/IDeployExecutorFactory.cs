namespace Replay.Core.Implementation.PushInstall
{
    /// <summary>
    /// Creates the deploy executor for the operating system of the target machine.
    /// </summary>
    public interface IDeployExecutorFactory
    {
        IDeployExecutor Create(bool isWindows);
    }
}
