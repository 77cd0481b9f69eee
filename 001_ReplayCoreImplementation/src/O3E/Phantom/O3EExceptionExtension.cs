/*
 * Turns an O3EException's error code into a localized message for the user.
 */
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Core.Implementation.O3E.Phantom
{
    public static class O3EExceptionExtension
    {
        public static string GetMessage(this O3EException ex)
        {
            switch (ex.ErrorCode)
            {
                case Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.InvalidSecret:
                    return O3ELocalization.InvalidCredentials;
                case Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.ErrorCode.NoSpace:
                    return O3ELocalization.NoSpace;
                // Any error code other than InvalidSecret or NoSpace is reported as the device
                // being unreachable.
                default:
                    return O3ELocalization.DeviceIsNotReachable;
            }
        }
    }
}
