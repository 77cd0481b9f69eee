/*
 * Content parameters with no settings of their own; their type alone tells this content apart and
 * maps it to the WindowsBackup volume type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters
{
    [DataContract(Name = "backupContentParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class BackupContentParameters : VirtualDiskContentParameters
    {
        /// <summary>
        /// Computed, not a data member; after deserialization the concrete type decides its value.
        /// </summary>
        public override ApplianceVolumeTypes ApplianceVolumeType
        {
            get { return ApplianceVolumeTypes.WindowsBackup; }
        }
    }
}
