using Replay.Common.Contracts.Virtualization;
using Replay.Common.SSHClient;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.VirtualBox
{
    /// <summary>
    /// Checks that the Linux machine of a remote VirtualBox export can be logged in to over SSH with the credentials
    /// given (the SSH client's error tells what failed: host unreachable, login refused).
    /// </summary>
    public class VirtualBoxLinuxCredentialsValidator : ValidatorBase
    {
        private readonly LinuxCredential _credential;

        public VirtualBoxLinuxCredentialsValidator(LinuxCredential credential)
        {
            _credential = credential;
        }

        public override void Validate()
        {
            var parameters = new SshSessionParameters
            {
                Host = _credential.Host,
                Port = (uint)_credential.Port,
                Timeout = (uint)_credential.Timeout.TotalSeconds,
                UserName = _credential.UserName,
                Password = _credential.Password
            };

            using (new RemoteLinuxMachine(parameters, SshChannelType.Shell, ElevationRequestStrategy.NeverElevateCommand))
            {
            }

            base.Validate();
        }
    }
}
