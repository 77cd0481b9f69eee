/*
 * Declares a delegate signature that pairs an Exception with a ulong rpfsFileId and returns
 * nothing.
 */
using System;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
    public delegate void DeferredDeleteErrorCallback(Exception exception, ulong rpfsFileId);
}
