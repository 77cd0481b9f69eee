/*
 * Tells the upload and download methods of ICloudProvider whether to overwrite an existing target
 * or skip it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud
{
    [DataContract(Name = "fileLoadOption", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum FileLoadOption
    {
        [EnumMember]
        Overwrite,
        [EnumMember]
        Skip
    }
}
