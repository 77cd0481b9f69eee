namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// The web server that answers the Core's REST API and its further endpoints.
    /// </summary>
    public interface IWebServer
    {
        /// <summary>
        /// The base address it serves at and the further endpoints that services add to it.
        /// </summary>
        WebServerConfiguration Configuration { get; set; }

        void StartListening();

        void StopListening();
    }
}
