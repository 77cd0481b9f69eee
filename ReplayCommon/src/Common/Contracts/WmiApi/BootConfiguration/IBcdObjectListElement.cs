namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// An element of a boot configuration object that lists other objects (such as the display order).
    /// </summary>
    public interface IBcdObjectListElement
    {
        string[] ObjectIds { get; }
    }
}
