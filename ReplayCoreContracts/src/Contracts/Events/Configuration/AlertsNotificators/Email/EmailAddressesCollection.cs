/*
 * A list of e-mail addresses that serializes as a data-contract collection in the events
 * configuration namespace. The second constructor copies the given sequence into the new list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration.AlertsNotificators.Email
{
    [CollectionDataContract(Namespace = "http://replay.com/events/configuration")]
    public class EmailAddressesCollection : List<EmailAddress>
    {
        public EmailAddressesCollection()
        {
        }

        public EmailAddressesCollection(IEnumerable<EmailAddress> collection)
            : base(collection)
        {
        }
    }
}
