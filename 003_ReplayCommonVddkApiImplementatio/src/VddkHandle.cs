using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Logging;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    ///     Abstract base class for wrappers of disk and connection handles
    /// </summary>
    public abstract class VddkHandle : IDisposable
    {
        /// <summary>
        /// Called at most once, with the non-zero handle; the handle is zeroed afterwards even if
        /// this action throws.
        /// </summary>
        private readonly Action<IntPtr> _closeAction;
        /// <summary>
        /// Records the stack trace at construction time so that a handle that only gets closed by
        /// the finalizer can be traced back to where it was opened.
        /// </summary>
        private readonly string _callStack;
        private readonly DateTime _createTimestamp;
        /// <summary>
        /// Zero means "already closed"; Dispose checks it to avoid closing the same native handle
        /// twice.
        /// </summary>
        private IntPtr _handle;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        ///     Initializes a new instance of the <see cref="VddkHandle" /> class.
        /// </summary>
        /// <param name="handle">The handle.</param>
        /// <param name="closeAction">The close action.</param>
        protected VddkHandle(IntPtr handle, Action<IntPtr> closeAction)
        {
            this._handle = handle;
            this._closeAction = closeAction;
            // Environment.StackTrace is captured on every construction, not only when a leak is
            // later found.
            this._callStack = Environment.StackTrace;
            this._createTimestamp = DateTime.Now;
        }

        /// <summary>
        ///     Releases unmanaged resources and performs other cleanup operations before the
        ///     <see cref="VddkHandle" /> is reclaimed by garbage collection.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Thou shalt not throw exceptions in finalizers!")]
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I need to trap the exception")]
        ~VddkHandle()
        {
            try
            {
                // Finalizer path: exceptions from the close action are caught and logged here so
                // they never escape the finalizer thread.
                this.Dispose(false);
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Finalizer threw exception");
            }
        }

        public IntPtr RawHandle
        {
            // Returns IntPtr.Zero once the handle has been disposed.
            get { return this._handle; }
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "The logging is there to help with debugging")]
        public void Dispose()
        {
            _logger.Trace("Closing handle");
            this.Dispose(true);
            // Once the handle is closed explicitly, the finalizer has nothing left to do, so
            // finalization is suppressed.
            GC.SuppressFinalize(this);
            _logger.Trace("Handle closed");
        }

        /// <summary>
        ///     Disposes of the current instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A zero handle means there is nothing to close, so repeated Dispose calls and a later
            // finalizer run do nothing.
            if (this._handle != IntPtr.Zero)
            {
                try
                {
                    this._closeAction(this._handle);
                }
                finally
                {
                    // Zeroed in finally, so a throwing close action is still never retried for
                    // this handle.
                    this._handle = IntPtr.Zero;
                }

                // Caller should have called Dispose, rather than letting us be finalized.  Log what happened.
                if (!disposing && _logger != null)
                {
                    // Only reached when disposing is false, which means the finalizer is running;
                    // the creation time and stack show where the handle was opened.
                    _logger.Error("A VDDK handle of type {0} was not explicitly disposed, and had to be finalized.  This probably indicative of a leak (allocated at {1})", this.GetType(), this._createTimestamp);
                    _logger.Error(this._callStack);
                }
            }
        }
    }
}
