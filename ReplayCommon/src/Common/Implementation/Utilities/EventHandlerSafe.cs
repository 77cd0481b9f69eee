using System;
using Replay.Logging;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// An event whose raising calls every subscriber even when one of them throws: the exception is
    /// logged and the next subscriber is called.
    /// </summary>
    public sealed class EventHandlerSafe<T> where T : EventArgs
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public event EventHandler<T> Handler;

        public void RaiseEvent(object sender, T args)
        {
            var handler = Handler;
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception exception)
                {
                    Logger.ErrorException(exception, "A handler of {0} failed.", typeof(T).Name);
                }
            }
        }
    }
}
