namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// The web server that answers the Core's REST API and its further endpoints.
    /// </summary>
    public interface IWebServer
    {
        /// <summary>
        /// The addresses it listens at; setting it applies the new endpoints.
        /// </summary>
        WebServerConfiguration Configuration { get; set; }

        void StartListening();

        void StopListening();
    }
}
