/*
 * Serializable collection of driver descriptions whose items are named driverDescription in the
 * data. The list constructor wraps the given list rather than copying it, so a change to either
 * one shows in both.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.BootCdBuilder
{
    [CollectionDataContract(Name = "driverDescriptions", ItemName = "driverDescription", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriverDescriptionCollection : Collection<DeviceDriverDescription>
    {
        public DriverDescriptionCollection()
        {
        }

        public DriverDescriptionCollection(IList<DeviceDriverDescription> list)
            : base(list)
        {
        }
    }
}
