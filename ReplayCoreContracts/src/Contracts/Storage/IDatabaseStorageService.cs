namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// The database storage of events and job history.
    /// </summary>
    public interface IDatabaseStorageService
    {
        DatabaseStorageConfiguration ReadConfiguration();

        void WriteConfiguration(DatabaseStorageConfiguration configuration);

        DatabaseStorageConfiguration GetDefaultConfiguration();

        void TestConnection();

        void TestConnection(DatabaseServerConnectionSettings connectionSettings);
    }
}
