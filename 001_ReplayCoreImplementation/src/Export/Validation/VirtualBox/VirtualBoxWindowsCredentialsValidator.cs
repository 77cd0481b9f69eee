using System;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Checks the share of a VirtualBox server on another Windows machine: its path is given, and a network path comes
    /// with the user name the Core connects to it as.
    /// </summary>
    public class VirtualBoxWindowsCredentialsValidator : ValidatorBase
    {
        private readonly string _path;
        private readonly string _userName;

        public VirtualBoxWindowsCredentialsValidator(string path, string userName)
        {
            _path = path;
            _userName = userName;
        }

        public override void Validate()
        {
            if (string.IsNullOrEmpty(_path))
            {
                throw new ExportException(ExportLocalization.ExportLocationPathIsEmpty);
            }

            if (_path.StartsWith(@"\\", StringComparison.Ordinal) && string.IsNullOrEmpty(_userName))
            {
                throw new ExportException(ExportLocalization.FailedToSetUpVirtualBoxRemoteAccess);
            }

            base.Validate();
        }
    }
}
