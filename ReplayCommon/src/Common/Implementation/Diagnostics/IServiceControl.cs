namespace Replay.Common.Implementation.Diagnostics
{
    public interface IServiceControl
    {
        /// <summary>
        /// The name of the service this process runs as; null when it does not run as a service.
        /// </summary>
        string CurrentProcessServiceName { get; }
    }
}
