/*
 * A schedule template as serialized: a Guid id, by which the storage interface looks it up, and a
 * name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    [DataContract(Name = "transferScheduleTemplate", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferScheduleTemplate
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
