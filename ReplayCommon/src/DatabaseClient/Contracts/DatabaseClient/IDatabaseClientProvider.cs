namespace DatabaseClient.Contracts.DatabaseClient
{
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    /// Creates database clients; their configuration is read under the configuration service.
    /// </summary>
    public interface IDatabaseClientProvider
    {
        IDatabaseClient<T> GetClient<T>(IConfigurationService configurationService) where T : class;

        /// <summary>A client whose configuration the adjuster changes; name, when given, names its table.</summary>
        IDatabaseClient<T> GetClient<T>(IConfigurationService configurationService, IConfigurationAdjuster configurationAdjuster, string name = null) where T : class;
    }
}
