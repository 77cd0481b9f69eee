namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// Kind of credentials passed in <see cref="ConnectParameters"/>.
    /// </summary>
    public enum CredentialType
    {
        /// <summary>User name and password.</summary>
        Uid = 1,

        /// <summary>An existing session of the web service API.</summary>
        SessionId = 2,

        /// <summary>A ticket (internal use).</summary>
        TicketId = 3,

        /// <summary>Windows integrated authentication.</summary>
        Sspi = 4,

        Unknown = 256
    }
}
