/*
 * Returns the user-available free space for a Windows path through the Win32 wrapper. An empty or
 * null path throws ArgumentNullException.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System;

    using Replay.Common.Contracts.Win32Api;

    #endregion

    public sealed class FreeSpaceRetrieverWinApi : IFreeSpaceRetriever {
        #region << Fields >> ...

        private readonly IWin32 _win32;

        #endregion

        #region Constructor(s) ...

        public FreeSpaceRetrieverWinApi(IWin32 win32) {
            _win32 = win32;
        }

        #endregion

        #region << IFreeSpaceRetriever >> ...

        public ulong GetAvailableFreeSpaceOn(string targetPath) {
            if (string.IsNullOrEmpty(targetPath)) {
                throw new ArgumentNullException("targetPath");
            }

            var diskFreeSpaceInfo = _win32.GetDiskFreeSpaceInfo(targetPath);
            // Only the UserAvailable figure is returned; the other values in the result are
            // ignored.
            return diskFreeSpaceInfo.UserAvailable;
        }

        #endregion
    }
}
