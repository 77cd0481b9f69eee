using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    ///     Encapsulates a connection that was created by the VDDK.  This class ensures that our usage of the VDDK conforms to
    ///     a proper pattern, which limits the incidence of leaks.  So, always create a VddkConnection within a using block, to
    ///     ensure both it and any derived objects (such as Volume) are properly disposed.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "This implementation is intentional, since all of the various Handle classes have the same dispose behavior")]
    public sealed class VddkConnection : VddkHandle, IVddkConnection
    {
        /// <summary>
        /// Set only by the constructor; when false, Dispose never runs the clean-up action and
        /// leaves the stored parameters untouched.
        /// </summary>
        private readonly bool _cleanupAfterClose;
        private readonly Action<bool> _cleanUpAction;
        /// <summary>
        /// Kept as a copy of the struct passed in, so IsLocal reads the values given at
        /// construction, and Dispose clears VmxSpec only on this copy.
        /// </summary>
        private VddkApi.Contracts.NativeTypes.ConnectParameters _connectParameters;
        /// <summary>
        /// Guards the clean-up action so it runs at most once, even if Dispose is called again or
        /// the finalizer runs after an explicit Dispose.
        /// </summary>
        private bool _disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="VddkConnection" /> class.
        /// </summary>
        /// <param name="connectParameters">The connection parameters.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="vddkApi">The delegates.</param>
        /// <param name="cleanupAfterClose">Whether the clean-up action runs after the connection is closed.</param>
        /// <param name="closeAction">The close action.</param>
        /// <param name="cleanUpAction">The clean-up action.</param>
        public VddkConnection(VddkApi.Contracts.NativeTypes.ConnectParameters connectParameters, IntPtr connection, IVddkApi vddkApi, bool cleanupAfterClose, Action<IntPtr> closeAction, Action<bool> cleanUpAction)
            : base(connection, closeAction)
        {
            this._connectParameters = connectParameters;
            this._cleanupAfterClose = cleanupAfterClose;
            this._cleanUpAction = cleanUpAction;
            this.VddkApi = vddkApi;
        }

        public IVddkApi VddkApi { get; }

        public bool IsLocal
        {
            // A null or empty server name counts as a local connection; any non-empty name counts
            // as remote.
            get { return String.IsNullOrEmpty(this._connectParameters.ServerName); }
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The handle is printed in hex, so a handle of 0x1A2B shows as "Connection 0x1a2b"; a
            // disposed connection shows 0x0.
            return string.Format(CultureInfo.InvariantCulture, "Connection 0x{0:x}", RawHandle.ToInt64());
        }

        /// <summary>
        ///     Closes the connection
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The base closes the connection handle first, so the clean-up action always runs
            // after the close, never before it.
            base.Dispose(disposing);
            if (this._cleanupAfterClose && !this._disposed)
            {
                // VmxSpec is cleared before the clean-up action runs.
                this._connectParameters.VmxSpec = null;
                // The flag passed on is true for an explicit Dispose and false when called from
                // the finalizer.
                this._cleanUpAction(disposing);
                this._disposed = true;
            }
        }
    }
}
