/*
 * Groups the six retention periods and the relocation settings into one data contract. ToString
 * prints a line for each period, in order.
 */
namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// How long recovery points are kept: every one for the first period, then one per hour, day, week, month and year.
    /// </summary>
    [DataContract]
    public class RetentionPolicy
    {
        /// <summary>
        /// Only RelocateOutdated is created here. The six periods stay null until they are set.
        /// DataContractSerializer does not run constructors, so a policy read from data that lacks
        /// RelocateOutdated also has it null.
        /// </summary>
        public RetentionPolicy()
        {
            RelocateOutdated = new RelocateOutdatedSettings();
        }

        [DataMember]
        public RetentionDuration KeepAll { get; set; }

        [DataMember]
        public RetentionDuration KeepOnePerHour { get; set; }

        [DataMember]
        public RetentionDuration KeepOnePerDay { get; set; }

        [DataMember]
        public RetentionDuration KeepOnePerWeek { get; set; }

        [DataMember]
        public RetentionDuration KeepOnePerMonth { get; set; }

        [DataMember]
        public RetentionDuration KeepOnePerYear { get; set; }

        [DataMember]
        public RelocateOutdatedSettings RelocateOutdated { get; set; }

        /// <summary>
        /// A null period prints as its bare label, since adding null to a string gives an empty
        /// string: an unset KeepAll gives "KeepAll: ". The last line uses Append, so the text has
        /// no trailing newline.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("KeepAll: " + KeepAll);
            builder.AppendLine("KeepOnePerHour: " + KeepOnePerHour);
            builder.AppendLine("KeepOnePerDay: " + KeepOnePerDay);
            builder.AppendLine("KeepOnePerWeek: " + KeepOnePerWeek);
            builder.AppendLine("KeepOnePerMonth: " + KeepOnePerMonth);
            builder.Append("KeepOnePerYear: " + KeepOnePerYear);
            return builder.ToString();
        }
    }
}
