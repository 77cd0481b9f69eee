using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Replay.Core.Implementation.Events {
    /// <summary>
    /// Contains all defined placeholders for log , event and alert messages
    /// </summary>
    public static class EventMessagePlaceholders {
        /// <summary>
        /// Name of the company.
        /// </summary>
        [AvailableInDescription]
        public const string CompanyName = "<companyName>";

        /// <summary>
        /// Short company name.
        /// </summary>
        [AvailableInDescription]
        public const string ShortCompanyName = "<shortCompanyName>";

        /// <summary>
        /// Name of the product.
        /// </summary>
        [AvailableInDescription]
        public const string ProductName = "<productName>";

        /// <summary>
        /// Name of the agentless universal appliance product.
        /// </summary>
        [AvailableInDescription]
        public const string AgentProductName = "<agentProductName>";

        /// <summary>
        /// Plural form of agent product name, example: "Agentless Universal Appliances"
        /// </summary>
        [AvailableInDescription]
        public const string AgentProductNamePlural = "<agentProductNamePlural>";

        /// <summary>
        /// Name of the core product.
        /// </summary>
        [AvailableInDescription]
        public const string CoreProductName = "<coreProductName>";

        /// <summary>
        /// Short name of the product.
        /// </summary>
        [AvailableInDescription]
        public const string ShortProductName = "<shortProductName>";

        /// <summary>
        /// Name of the agent, example: "Agent-5.0-Source"
        /// </summary>
        public const string AgentName = "<agentName>";

        /// <summary>
        /// Name the agent to replicate.
        /// </summary>
        public const string AgentNameToReplicate = "<agentNameToReplicate>";

        /// <summary>
        /// Details, format: "&lt;details.property&gt;" where "property" is exact name of the property from "details" object"
        /// </summary>
        public const string Details = "<details.";

        /// <summary>
        /// Host name (could be for core, agent, storage, etc.).
        /// </summary>
        public const string HostName = "<hostName>";

        /// <summary>
        /// Job summary.
        /// </summary>
        public const string JobSummary = "<jobSummary>";

        /// <summary>
        /// Name of remote replication Core in "Local" remote replication, example: "Local Master Core"
        /// </summary>
        public const string RemoteMasterCoreName = "<remoteMasterCoreName>";

        /// <summary>
        /// Name of remote replication Core in "Local" remote replication, example: "Local Slave Core"
        /// </summary>
        public const string RemoteSlaveCoreName = "<remoteSlaveCoreName>";

        /// <summary>
        /// Name of repository, included in "Translations" field.
        /// </summary>
        public const string RepositoryName = "<repositoryName>";

        /// <summary>
        /// Name of remote replication Core in "Local" or "Remote" remote replication (Core name is not changed in "Remote" replication as opposed to Core address).
        /// </summary>
        public const string RemoteMasterCoreNameValue = "<remoteMasterCoreNameValue>";

        /// <summary>
        /// Name of remote replication Core in "Local" or "Remote" remote replication (Core name is not changed in "Remote" replication as opposed to Core address).
        /// </summary>
        public const string RemoteSlaveCoreNameValue = "<remoteSlaveCoreNameValue>";

        /// <summary>
        /// Type of the agent, could be "Source" or "Target"
        /// </summary>
        public const string AgentType = "<agentType>";

        /// <summary>
        /// Event level, possible values: "Information", "Warning", "Critical", "Error" (in full or shortened case insensitive form, for example: "info", "wRn", "CRITICAL" are valid).
        /// </summary>
        public const string EventLevel = "<level>";

        /// <summary>
        /// Friendly name of the event.
        /// </summary>
        public const string FriendlyName = "<name>";

        /// <summary>
        /// Time at which the event was originally generated.
        /// </summary>
        public const string LocalTimestamp = "<localTimestamp>";

        /// <summary>
        /// Universal time at which the event was originally generated.
        /// </summary>
        public const string UtcTimestamp = "<utcTimestamp>";

        /// <summary>
        /// Event type description associated with the event type.
        /// </summary>
        public const string EventDescription = "<description>";

        /// <summary>
        /// Event message composed from the template associated with the event type, where event details are substituted into the corresponding placeholders or replacing it with "unknown" in case the value is not available.
        /// </summary>
        public const string EventMessage = "<message>";

        /// <summary>
        /// UI Link to core administration 
        /// </summary>
        public const string CoreAdminUrl = "<coreAdminUrl>";


        /// <summary>
        /// Placeholder for event key, which identifies the namespace of the event state as well as its unique ID.
        /// </summary>
        public const string Event = "<event>";

        /// <summary>
        /// Placeholder for unique event code
        /// </summary>
        public const string EventCode = "<eventCode>";

        /// <summary>
        /// Placeholder for the event message.
        /// </summary>
        public const string ApplianceEventMessage = "<eventMessage>";

        /// <summary>
        /// Returns the values of the public static fields declared here. Constants count as static
        /// fields, so each new placeholder constant is picked up without a list to update. With
        /// descriptionOnly true, only fields tagged AvailableInDescription are returned. With it
        /// false, every placeholder is returned. The order of the results follows GetFields, which
        /// is not guaranteed.
        /// </summary>
        public static IEnumerable<string> GetPlaceholders(bool descriptionOnly) {
            var type = typeof(EventMessagePlaceholders);
            // GetValue ignores its object argument for static fields, so passing the Type is
            // harmless. Every field must be non-null because ToString is called on each value. Any
            // public static field added later is returned too, including one that is not a string.
            // Details yields only its prefix "<details.", not a complete placeholder.
            return type.GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(x => !descriptionOnly || x.GetCustomAttributes(typeof(AvailableInDescriptionAttribute), true).Any())
                .Select(fieldInfo => fieldInfo.GetValue(type).ToString());
        }

        /// <summary>
        /// This is the marker checked by GetPlaceholders(true). It is private, so only fields
        /// declared in this class can carry it.
        /// </summary>
        private sealed class AvailableInDescriptionAttribute : Attribute {
        }
    }
}
