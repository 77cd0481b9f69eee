/*
 * Copies the identifying fields of an auto-report configuration into a Guid and flat strings, and
 * can wrap an exception as the base ErrorDetails. The two-argument constructor runs the
 * one-argument one first, so the configuration fields are set before the error.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.AutoReporting;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoReport
{
    /// <summary>
    /// The scheduled report an event is about, and the failure if any.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class AutoReportEventDetailsInfo : EventDetailsInfo
    {
        public AutoReportEventDetailsInfo()
        {
        }

        public AutoReportEventDetailsInfo(AutoReportConfiguration configuration)
        {
            // A null configuration leaves AutoReportId as Guid.Empty and both strings null.
            if (configuration != null)
            {
                AutoReportId = configuration.Id;
                ConfigurationName = configuration.ConfigurationName;
                // Stored as the ToString text of ReportSettings.ReportKind, or null when
                // ReportSettings is missing.
                ReportKind = configuration.ReportSettings != null ? configuration.ReportSettings.ReportKind.ToString() : null;
            }
        }

        public AutoReportEventDetailsInfo(AutoReportConfiguration configuration, Exception exception)
            : this(configuration)
        {
            // A null exception leaves ErrorDetails unset while the configuration fields are still
            // filled.
            if (exception != null)
            {
                ErrorDetails = new WCFClientBase.ServerError(exception);
            }
        }

        [DataMember]
        public Guid AutoReportId { get; set; }

        [DataMember]
        public string ConfigurationName { get; set; }

        [DataMember]
        public string ReportKind { get; set; }
    }
}
