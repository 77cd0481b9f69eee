using System;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Lends out sets of buffers for processing (encrypting, compressing) up to <see cref="MaxRecordsPerOperation"/>
    /// records at a time; a context goes back to the holder when it is disposed.
    /// </summary>
    public interface IEncryptionDataProcessingContextHolder<out TContext> : IDisposable
        where TContext : EncryptionDataProcessingContext
    {
        uint MaxRecordsPerOperation { get; }

        TContext ObtainDataProcessingContext();
    }
}
