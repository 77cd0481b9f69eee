using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    /// <summary>
    /// Lifecycle of a new version: write, then Commit once or Flush any number of times, then
    /// Dispose. Disposing while uncommitted deletes the version.
    /// </summary>
    public abstract class FileVersionBuilderBase : IFileVersionBuilderBaseInternal
    {
        private IFileVersionDataWriterBase _dataWriter;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
       
        private IFileVersionInternal _newVersion;
        private IFileVersionIndexWriter _indexWriter;
        private volatile bool _needsDispose;
        private volatile bool _committed;

        #region Constructor/destructor

        /// <summary>
        /// Finalizes an instance of the FileVersionBuilderBase class.
        /// </summary>
        ~FileVersionBuilderBase()
        {
            Dispose(false);
        }

        #endregion

        #region IFileVersionBuilderBase Members

        public static ILogger Logger
        {
            get { return _logger; }
        }

        public File File
        {
            get { return (File)_newVersion.File; }
        }

        public IFileVersionInternal NewVersion
        {
            get { return _newVersion; }
            set { _newVersion = value; }
        }

        public IFileVersionIndexWriter IndexWriter
        {
            get { return _indexWriter; }
            set { _indexWriter = value; }
        }


        public IFileVersionDataWriterBase DataWriter
        {
            get { return _dataWriter; }
            set { _dataWriter = value; }
        }

        public bool NeedsDispose
        {
            get { return _needsDispose; }
            set { _needsDispose = value; }
        }

        public bool Committed
        {
            get { return _committed; }
            set { _committed = value; }
        }

        /// <summary>
        /// Gets a _key size, in bytes, for any index entries to store with value._
        /// </summary>
        /// <value>
        /// The _key size.
        /// </value>
        public uint KeySize { get { return _newVersion.Repository.VolumeManager.KeySize; } }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer's missing-Dispose check from firing once Dispose has run.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region ICustomMetadataReader

        public T ReadCustomMetadata<T>(String name)
        {
            return _newVersion.ReadCustomMetadata<T>(name);
        }
        #endregion

        #region ICustomMetadataWriter

        public void WriteCustomMetadata<T>(String name, T value)
        {
            _newVersion.WriteCustomMetadata(name, value);
        }
        #endregion

        public virtual IFileVersion Commit()
        {
            if (_committed)
            {
                throw new InvalidOperationException(RepositoriesLocalization.VersionIsCommitted);
            }

            // The index is flushed before the version is marked committed. The flag is set last,
            // so if either step throws the builder stays uncommitted and Dispose deletes the
            // version.
            _indexWriter.Flush();
            MarkFileVersionCommitted();
            _committed = true;
            return _newVersion;
        }

        public virtual IFileVersion Flush()
        {
            // Clearing the flag lets Commit's guard pass, even after an earlier Commit. Clearing
            // it again keeps the builder open, so a later Dispose without Commit still deletes the
            // version.
            Committed = false;
            var result = Commit();
            Committed = false;
            return result;
        }

        #region Private

        /// <summary>
        /// Deletes the uncommitted version.
        /// </summary>
        protected virtual void DeleteUncommittedVersion()
        {
            File.UnsafeDeleteVersion(_newVersion, CancellationToken.None);
        }

        /// <summary>
        /// Marks the file version as committed to persist the commitment state.
        /// </summary>
        protected virtual void MarkFileVersionCommitted()
        {
            _newVersion.MarkCommitted();
        }

        #region Dispose

        /// <summary>
        /// Releases unmanaged and optionally managed resources
        /// </summary>
        /// <param name="disposing">
        /// Dispose called by application if <c>disposing</c>.
        /// Dispose called by garbage collector if <c>!disposing</c>
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The deletion can fail, and Dispose must not throw, so I have no choice")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "This only happens in debug builds.  In such builds the unit testing framework will detect the exception and fail the test, so we can see something is wrong")]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Uncommitted path: flush failures are only logged, the data writer is released,
                // and then the version is deleted. Deletion errors are swallowed so Dispose never
                // throws here.
                if (!_committed)
                {
                    if (_indexWriter != null)
                    {
                        try
                        {
                            _indexWriter.Flush();
                        }
                        catch (Exception exception)
                        {
                            _logger.ErrorException(exception, "An error occurred when trying to flush indexes");
                        }
                    }

                    if (_dataWriter != null)
                    {
                        _dataWriter.Dispose();
                        _dataWriter = null;
                    }

                    _logger.Debug("File version builder is being disposed without commit; data and indexes from this version will be discarded");
                    try
                    {
                        DeleteUncommittedVersion();
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException(exception, "Encountered error cleaning up uncommitted file version");
                    }
                }
                else
                {
                    if (_dataWriter != null)
                    {
                        _dataWriter.Dispose();
                        _dataWriter = null;
                    }
                }
            }
            else if (_needsDispose)
            {
                // Explicit cast because TraceLogger only declared implicit operators and that confuses the 
                // dynamic type resolution causing error "multiple best operators defined"
                if ((ILogger)_logger != null)
                {
                    _logger.Error("Dispose was not called on a file version builder instance!");
                }

                // In debug builds, thrown on the finalizer thread, where an unhandled exception ends the process.
                // Only builders that set NeedsDispose reach this.
#if DEBUG
                throw new InvalidOperationException(RepositoriesLocalization.DisposeWasNotCalledOnFileVersionBuilderInstance);
#endif
            }
        }

        #endregion

        #endregion
    }
}
