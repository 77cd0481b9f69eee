using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Identity of a server as a URI of its web service.
    /// </summary>
    public class EsxServerInfo
    {
        public string Server { get; set; }

        public int Port { get; set; }

        public Uri Uri { get; set; }

        public bool IsVcenter { get; set; }
    }
}
