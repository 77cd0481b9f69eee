namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// Starts and stops the local MongoDB service.
    /// </summary>
    public interface IMongoServiceController
    {
        bool IsServiceRunning { get; }

        /// <summary>
        /// Whether the service stopped without being asked to.
        /// </summary>
        bool HasCrashed { get; }

        MongoServiceConfiguration ReadConfiguration();

        void StartService(bool waitForOperationComplete = true, bool onlyInDemand = false);

        void StopService();
    }
}
