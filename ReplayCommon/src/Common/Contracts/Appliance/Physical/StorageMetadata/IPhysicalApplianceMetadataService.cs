/*
 * Declares the service that reports storage summaries, from controllers down to drive slots plus
 * storage volumes, forces a metadata update, and raises an event on component status changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    public interface IPhysicalApplianceMetadataService
    {
        event EventHandler<StorageComponentStatusChangedEventArgs> StorageComponentStatusChanged;

        RaidControllerSummaryCollection GetAllControllersSummary();

        RaidControllerSummary GetControllerSummary(string controllerId);

        StorageVolumeSummaryCollection GetAllStorageVolumesSummary();

        void ForceApplianceStorageMetadataUpdate();
    }
}
