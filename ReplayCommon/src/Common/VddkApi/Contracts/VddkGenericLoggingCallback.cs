namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// Receives one formatted log message of the virtual disk library.
    /// </summary>
    /// <param name="message">The message.</param>
    public delegate void VddkGenericLoggingCallback(string message);
}
