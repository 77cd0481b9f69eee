/*
 * A partition of a disk: its drive letter, access paths, GPT type, size and online state, with
 * calls to change access paths and drive letters; Disk leads back to its IMsftDisk and GetVolume
 * on to its volume.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    public interface IMsftPartition
    {
        uint PartitionNumber { get; }

        char DriveLetter { get; }

        IMsftDisk Disk { get; }

        IList<string> AccessPaths { get; }

        string GptType { get; }

        ulong Size { get; }

        bool IsOnline { get; }

        void AddAccessPath(string accessPath);

        void RemoveAccessPath(string accessPath);

        string AssignDriveLetter();

        void RemoveDriveLetter();

        void DisableDefaultDriveLetter();

        IMsftVolume GetVolume();
    }
}
