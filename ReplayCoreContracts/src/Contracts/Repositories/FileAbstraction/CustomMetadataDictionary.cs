namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class CustomMetadataDictionary
    {
    }
}
