namespace DatabaseClient.Contracts.DatabaseClient
{
    /// <summary>
    /// Changes the configuration of a database client before it is created, for example to give it its own folder.
    /// </summary>
    public interface IConfigurationAdjuster
    {
        IClientConfiguration AdjustConfiguration(IClientConfiguration sourceConfiguration);
    }
}
