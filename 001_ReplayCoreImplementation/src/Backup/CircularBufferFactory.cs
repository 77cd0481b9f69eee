/*
 * Opens a file-backed circular buffer of the given length at the given path.
 */
namespace Replay.Core.Implementation.Backup
{
    public class CircularBufferFactory : ICircularBufferFactory
    {
        public ICircularBuffer Create(string path, long length)
        {
            return new CircularBuffer(path, length);
        }
    }
}
