namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// A boot configuration data store: its objects (boot manager, loaders, device options).
    /// </summary>
    public interface IBcdStore
    {
        /// <summary>
        /// Creates an object of the given type; a null identifier gives it a new one.
        /// </summary>
        IBcdObject CreateObject(BcdObjectType objectType, string objectId);

        IBcdObject OpenObject(string objectId);
    }
}
