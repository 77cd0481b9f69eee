using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.CommonOS
{
    /// <summary>
    /// A disk partition as the agent's OS reports it (Win32_DiskPartition).
    /// </summary>
    [DataContract(Name = "win32DiskPartition", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Win32DiskPartition
    {

    }
}
