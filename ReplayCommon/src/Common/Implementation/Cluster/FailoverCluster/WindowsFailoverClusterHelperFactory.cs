namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    public class WindowsFailoverClusterHelperFactory : IWindowsFailoverClusterHelperFactory
    {
        public WindowsFailoverClusterHelperFactory()
        {
        }

        public WindowsFailoverClusterHelperFactory(ClusterDiskHelper clusterDiskHelper)
        {
            ClusterDiskHelper = clusterDiskHelper;
        }

        /// <summary>
        /// The system calls for the local cluster's disks; null when the factory was made without them.
        /// </summary>
        public ClusterDiskHelper ClusterDiskHelper { get; private set; }

        /// <summary>
        /// The helper of the cluster that this machine belongs to, through the local WMI.
        /// </summary>
        public IWindowsFailoverClusterHelper Create()
        {
            return Create(".", null, null, false);
        }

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
