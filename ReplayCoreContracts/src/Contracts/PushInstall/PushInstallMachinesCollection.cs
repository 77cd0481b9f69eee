/*
 * Serializable list of push-install machines. The parameterless constructor starts empty, and the
 * other constructor copies the given machine references into a new list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;

namespace Replay.Core.Contracts.PushInstall
{
    [CollectionDataContract(Name = "pushInstallMachinesCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallMachinesCollection : List<PushInstallMachine>
    {
        public PushInstallMachinesCollection()
        {
        }

        public PushInstallMachinesCollection(IEnumerable<PushInstallMachine> items)
            : base(items)
        {
        }
    }
}
