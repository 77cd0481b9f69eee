namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    public class WindowsFailoverClusterHelperFactory : IWindowsFailoverClusterHelperFactory
    {
        public IWindowsFailoverClusterHelper Create(string hostName, string userName, string password, bool validateConnect)
        {
            var helper = new WindowsFailoverClusterHelper(hostName, userName, password);
            if (validateConnect)
            {
                helper.Connect();
            }

            return helper;
        }
    }
}
