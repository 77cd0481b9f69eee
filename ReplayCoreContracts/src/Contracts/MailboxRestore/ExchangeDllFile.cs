/*
 * A library file sent whole: its name and its full content as a byte array, in the form
 * DownloadRequiredDlls returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "exchangeDllFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeDllFile
    {
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        [DataMember(Name = "content")]
        public byte[] Content { get; set; }
    }
}
