using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// An installed product: from the Windows installer or registry (IdentifyingNumber, InstallLocation)
    /// or from a Linux package manager (PackageName).
    /// </summary>
    [DataContract(Name = "productInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProductInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "packageName")]
        public string PackageName { get; set; }

        [DataMember(Name = "version")]
        public Version Version { get; set; }

        [DataMember(Name = "identifyingNumber")]
        public string IdentifyingNumber { get; set; }

        [DataMember(Name = "installLocation")]
        public string InstallLocation { get; set; }
    }
}
