namespace Replay.Core.Contracts.FileSearch
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class FileRestoreRequest
    {
    }
}
