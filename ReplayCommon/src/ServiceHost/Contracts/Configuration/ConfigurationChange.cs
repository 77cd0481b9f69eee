namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// A configuration before and after a change.
    /// </summary>
    public class ConfigurationChange<T>
    {
        public ConfigurationChange(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }
    }
}
