using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    ///     Encapsulates a disk handle that was opened using the VDDK.  This is to permit the user to ensure it pertains to a
    ///     VMDK, rather than some other object as the raw C api would permit.  Ensures proper disposal occurs, so be sure
    ///     to always use it within a using block.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "This implementation is intentional, since all of the various Handle classes have the same dispose behavior")]
    public sealed class VddkDiskHandle : VddkHandle, IVddkDiskHandle
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="VddkDiskHandle" /> class.
        /// </summary>
        /// <param name="fileName">The filename.</param>
        /// <param name="diskHandle">The raw disk handle.</param>
        /// <param name="closeAction">The close action.</param>
        public VddkDiskHandle(string fileName, IntPtr diskHandle, Action<IntPtr> closeAction)
            : base(diskHandle, closeAction)
        {
            // The name is only kept for ToString and diagnostics; the raw handle and the close
            // action go to the base class, which closes the handle once.
            this.FileName = fileName;
        }

        /// <summary>
        ///     Gets the name of the file, which was used to open the disk.
        /// </summary>
        /// <value>
        ///     The name of the file.
        /// </value>
        public string FileName
        {
            // Set once in the constructor and never changed, so ToString still shows the name
            // after the handle is closed.
            get;
            private set;
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Labels the handle by file name rather than by raw pointer, for example "[VMDK
            // 'disk1.vmdk']".
            return string.Format(CultureInfo.InvariantCulture, "[VMDK '{0}']", FileName);
        }
    }
}
