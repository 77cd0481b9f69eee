using System;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Version of the API a server serves and of the product.
    /// </summary>
    public class EsxServerVersionInfo
    {
        public Version ProductVersion { get; set; }

        public string ApiVersion { get; set; }

        public string Build { get; set; }
    }
}
