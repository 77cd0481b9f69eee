namespace Replay.Core.Contracts.Events.EventDefinitions
{
    /// <summary>
    /// The message template ("...Message") and description ("...Description") of each event type, keyed by
    /// the event class name with "Event" replaced; the events resource manager reads them by this resource's name.
    /// </summary>
    internal class EventTexts
    {
        private static global::System.Resources.ResourceManager _resourceManager;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new global::System.Resources.ResourceManager("Replay.Core.Contracts.Events.EventDefinitions.EventTexts", typeof(EventTexts).Assembly);
                }

                return _resourceManager;
            }
        }
    }
}
