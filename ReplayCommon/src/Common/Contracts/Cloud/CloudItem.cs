/*
 * Serializable entry of a cloud listing, either a file or a folder, with its name, path, size and
 * last change time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud
{
    [Serializable]
    [DataContract(Name = "cloudItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudItem
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "isFolder")]
        public bool IsFolder { get; set; }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        /// <summary>
        /// Nullable because a listing may give no modification time, for a folder for example.
        /// </summary>
        [DataMember(Name = "lastModified")]
        public DateTime? LastModified { get; set; }
    }
}
