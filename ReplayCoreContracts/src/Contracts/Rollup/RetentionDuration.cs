namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// A period of the retention policy: a number of units, and whether the period is used.
    /// </summary>
    [DataContract]
    public class RetentionDuration
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public int Quantity { get; set; }

        [DataMember]
        public RetentionUnit Unit { get; set; }

        /// <summary>
        /// Gets the moment the period starts when it ends at <paramref name="endTime"/>.
        /// </summary>
        public DateTime GetStartTime(DateTime endTime)
        {
            switch (Unit)
            {
                case RetentionUnit.Hours:
                    return endTime.AddHours(-Quantity);
                case RetentionUnit.Days:
                    return endTime.AddDays(-Quantity);
                case RetentionUnit.Weeks:
                    return endTime.AddDays(-7 * Quantity);
                case RetentionUnit.Months:
                    return endTime.AddMonths(-Quantity);
                case RetentionUnit.Years:
                    return endTime.AddYears(-Quantity);
                default:
                    throw new ArgumentOutOfRangeException("Unit", Unit, null);
            }
        }

        public override string ToString()
        {
            return Enabled ? Quantity + " " + Unit : "disabled";
        }
    }
}
