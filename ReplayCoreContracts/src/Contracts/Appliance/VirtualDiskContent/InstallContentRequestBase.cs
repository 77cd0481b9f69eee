/*
 * The serialized request to install content on a disk: the access path, the disk number, whether
 * to assign a drive letter, and the polymorphic content parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent
{
    [DataContract(Name = "installContentRequestBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstallContentRequestBase
    {
        [DataMember(Name = "accessPath")]
        public string AccessPath { get; set; }

        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "assignDriveLetter")]
        public bool AssignDriveLetter { get; set; }

        /// <summary>
        /// Declared as the abstract base; the KnownType list on VirtualDiskContentParameters lets
        /// the serializer carry and restore the concrete subtype.
        /// </summary>
        [DataMember(Name = "contentParameters")]
        public VirtualDiskContentParameters ContentParameters { get; set; }
    }
}
