/*
 * Declares a parameterless factory that returns an IVirtualStandbyValidationHelper.
 */
namespace Replay.Core.Implementation.Export.Validation.VirtualStandbyLocation
{
    public interface IVirtualStandbyValidationHelperFactory
    {
        IVirtualStandbyValidationHelper CreateVirtualStandbyValidator();
    }
}
