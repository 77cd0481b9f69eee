namespace Replay.Core.Contracts.Mounts
{
    using System;

    public interface IMountVerificationService
    {
    }
}
