/*
 * Converts between two record metadata struct types by reinterpreting the bytes of one as the
 * other, so both structs must keep identical size and field layout.
 */
using System.Runtime.CompilerServices;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.O3E
{
    internal static class DvmO3EConversion
    {
        internal static unsafe RecordMetadata ToDvmRecordMetadata(this DvmRecordMetadata recordMetadata)
        {
            // The pointer cast copies the value's bytes as they are and maps no fields by name.
            return *(RecordMetadata*)(&recordMetadata);
        }

        internal static unsafe DvmRecordMetadata ToO3ERecordMetadata(this RecordMetadata recordMetadata)
        {
            return *(DvmRecordMetadata*)(&recordMetadata);
        }
    }
}
