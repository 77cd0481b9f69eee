using System;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// What a version builder needs of its data writer, normal or raw: flush what was written, and
    /// release the writer (and the index writer it owns).
    /// </summary>
    public interface IFileVersionDataWriterBase : IDisposable
    {
        void Flush();
    }
}
