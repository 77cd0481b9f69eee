namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    public interface IWindowsFailoverClusterHelperFactory
    {
        /// <param name="validateConnect">Connect at once, so that a wrong host or credentials throw here.</param>
        IWindowsFailoverClusterHelper Create(string hostName, string userName, string password, bool validateConnect);
    }
}
