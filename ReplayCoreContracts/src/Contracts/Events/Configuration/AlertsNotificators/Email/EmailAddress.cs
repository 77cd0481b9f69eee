/*
 * One e-mail address as a data contract; ToString returns the bare Address, so it is null when
 * Address is unset.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email
{
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class EmailAddress
    {
        [DataMember]
        public string Address { get; set; }

        public override string ToString()
        {
            return Address;
        }
    }
}
