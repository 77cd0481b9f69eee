/*
 * A request subtype with no members of its own; its type marks a Rasr install, while what gets
 * installed still comes from the inherited ContentParameters.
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
    [DataContract(Name = "installRasrContentRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstallRasrContentRequest : InstallContentRequestBase
    {
    }
}
