/*
 * Checks that a path can be reached, and also written when requestWriteAccess is true.
 */
namespace Replay.Core.Implementation.Utilities.Storage
{
    public interface IPathAccessibilityValidator
    {
        void ValidatePathIsAccessible(string path, bool requestWriteAccess);
    }
}
