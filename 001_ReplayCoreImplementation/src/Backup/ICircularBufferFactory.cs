namespace Replay.Core.Implementation.Backup
{
    public interface ICircularBufferFactory
    {
        /// <summary>
        /// A circular buffer of length bytes in the file at path, which is created or reused.
        /// </summary>
        ICircularBuffer Create(string path, long length);
    }
}
