/*
 * Maps an O3E error code to a localized message: credential and space errors get their own text,
 * and every other code, unknown ones included, is reported as the device being unreachable.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Core.Implementation.O3E.DR;

namespace Replay.Core.Implementation.O3E
{
    public static class O3EExceptionExtension
    {
        public static string GetMessage(this O3EException ex)
        {
            switch (ex.ErrorCode)
            {
                case ErrorCode.NotAuthorizedUser:
                    return O3ELocalization.InvalidCredentials;
                case ErrorCode.NotEnoughSpace:
                    return O3ELocalization.NoSpace;
                default:
                    return O3ELocalization.DeviceIsNotReachable;
            }
        }
    }
}
