namespace Replay.Core.Contracts.Repositories.FileAbstraction
{
    /// <summary>
    /// Names of the custom metadata entries a volume image keeps.
    /// </summary>
    public static class CustomMetadataKeys
    {
        /// <summary>
        /// The volume image header (the name the snapshots store it under).
        /// </summary>
        public const string Header = "header";
    }
}
