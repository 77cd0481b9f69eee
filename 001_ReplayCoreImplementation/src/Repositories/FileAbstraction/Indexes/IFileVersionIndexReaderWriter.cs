namespace Replay.Core.Implementation.Repositories.FileAbstraction.Indexes
{
    /// <summary>
    /// Reads and writes the index of a file version.
    /// </summary>
    public interface IFileVersionIndexReaderWriter : IFileVersionIndexReader, IFileVersionIndexWriter
    {
    }
}
