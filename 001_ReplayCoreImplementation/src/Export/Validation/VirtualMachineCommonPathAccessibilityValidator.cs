using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Utilities.Storage;

namespace Replay.Core.Implementation.Export.Validation
{
    /// <summary>
    /// Checks that the folder an export writes the machine to can be reached and written with the credentials of the
    /// export target (a local path through its volume, a network path by mapping it, a remote Linux path over SSH).
    /// </summary>
    public class VirtualMachineCommonPathAccessibilityValidator : ValidatorBase
    {
        private readonly string _path;
        private readonly IPathAccessibilityValidator _pathAccessibilityValidator;

        public VirtualMachineCommonPathAccessibilityValidator(string path, IPathAccessibilityValidator pathAccessibilityValidator)
        {
            _path = path;
            _pathAccessibilityValidator = pathAccessibilityValidator;
        }

        public override void Validate()
        {
            // The export writes the machine's disks and settings there.
            _pathAccessibilityValidator.ValidatePathIsAccessible(_path, true);
            base.Validate();
        }
    }
}
