/*
 * Serialized form of the template storage, one list of templates. The constructor starts it empty,
 * but deserializing runs no constructor, so data without the member leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    [DataContract(Name = "transferScheduleTemplatesStorageConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferScheduleTemplatesStorageConfiguration
    {
        public TransferScheduleTemplatesStorageConfiguration()
        {
            TemplatesCollection = new TransferScheduleTemplatesCollection();
        }

        [DataMember(Name = "templatesCollection")]
        public TransferScheduleTemplatesCollection TemplatesCollection { get; set; }
    }
}
