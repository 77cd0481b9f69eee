/*
 * Gives SourceVolume items a named, ordered list type with unchanged Collection<T> behaviour.
 */
using System.Collections.ObjectModel;

namespace Replay.Core.Implementation.Rollback.Partitioning
{
    public sealed class SourceVolumeCollection : Collection<SourceVolume>
    {
    }
}
