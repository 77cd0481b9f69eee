using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Storage
{
    public interface IMsftDisk
    {
        uint DiskNumber { get; }

        DiskBusType BusType { get; }

        ulong Size { get; }

        string Model { get; }

        string FriendlyName { get; }

        IMsftPartition GetFirstPartition();

        void Initialize();

        IMsftPartition CreatePartition();

        void Clear();
    }
}
