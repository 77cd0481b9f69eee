using System;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// An update was found.
    /// </summary>
    public class NewUpdateEventArgs : EventArgs
    {
    }
}
