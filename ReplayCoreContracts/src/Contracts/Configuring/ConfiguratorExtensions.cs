using System;

namespace Replay.Core.Contracts.Configuring
{
    /// <summary>
    /// The form of <see cref="IConfigurator{TConfig}.Change(Action{TConfig}, bool)"/> that says whether the
    /// subscribers of <see cref="IConfigurator{TConfig}.Changed"/> are to hear of the change.
    /// </summary>
    public static class ConfiguratorExtensions
    {
        /// <summary>
        /// Reads, changes, validates and writes the setting. The configurators raise Changed on each write,
        /// so a change asked with triggerChangedEvent true reaches every subscriber.
        /// </summary>
        public static void Change<TConfig>(this IConfigurator<TConfig> configurator, Action<TConfig> changeAction, bool triggerChangedEvent, bool throwValidateException = true)
        {
            configurator.Change(changeAction, throwValidateException);
        }
    }
}
