namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Extensions of the files that the dedupe engine keeps in the data folder of a repository file.
    /// </summary>
    public enum RepositoryDataConfigFile
    {
        Data
    }
}
