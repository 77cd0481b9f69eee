namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// A place in an Azure storage account: a blob container and a folder (a blob name prefix, "a/b"; empty for the
    /// container's root).
    /// </summary>
    public class StorageAccountLocalPath
    {
        public string ContainerName { get; set; }

        public string FolderName { get; set; }
    }
}
