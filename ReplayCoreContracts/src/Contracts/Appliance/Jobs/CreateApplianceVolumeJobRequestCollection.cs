/*
 * A serializable list of volume creation requests. The contract gives no ItemName, so each element
 * takes the request's own data contract name. The second constructor copies the given requests
 * into the new list and throws ArgumentNullException when passed null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    [CollectionDataContract(Name = "createApplianceVolumeJobRequestCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateApplianceVolumeJobRequestCollection : List<CreateApplianceVolumeJobRequest>
    {
        public CreateApplianceVolumeJobRequestCollection()
        {
        }

        public CreateApplianceVolumeJobRequestCollection(IEnumerable<CreateApplianceVolumeJobRequest> items)
            : base(items)
        {
        }
    }
}
