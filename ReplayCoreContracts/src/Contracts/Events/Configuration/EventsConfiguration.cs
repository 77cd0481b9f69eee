using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// The configuration of the events service: the core's alerting and how many events are cached in memory.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class EventsConfiguration
    {
        public const int DefaultEventsCacheSize = 1000;

        private CoreAlertsSettings _coreAlertsSettings;

        public EventsConfiguration()
        {
            EventsCacheSize = DefaultEventsCacheSize;
        }

        [DataMember]
        public CoreAlertsSettings CoreAlertsSettings
        {
            get { return _coreAlertsSettings ?? (_coreAlertsSettings = new CoreAlertsSettings()); }
            set { _coreAlertsSettings = value; }
        }

        [DataMember]
        public int EventsCacheSize { get; set; }
    }
}
