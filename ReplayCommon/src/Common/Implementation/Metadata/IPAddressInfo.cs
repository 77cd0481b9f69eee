namespace Replay.Common.Implementation.Metadata
{
    /// <summary>
    /// An IP address of a machine and the network adapter it belongs to.
    /// </summary>
    public class IPAddressInfo
    {
        public string Address { get; set; }

        public string AdapterName { get; set; }
    }
}
