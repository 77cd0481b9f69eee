using System;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Runs an action when disposed (once), so a using block can undo or clean up whatever way it is left.
    /// </summary>
    public sealed class DisposableAction : IDisposable
    {
        private Action _action;

        public DisposableAction(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            _action = action;
        }

        public void Dispose()
        {
            var action = _action;
            _action = null;
            if (action != null)
            {
                action();
            }
        }
    }
}
