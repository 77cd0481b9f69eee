namespace Replay.Core.Implementation.Licensing
{
    /// <summary>
    /// How a licence expires: on an absolute date, or after a period from its start.
    /// </summary>
    public class LicenseExpirationInfo
    {
        public bool IsAbsolute { get; set; }
    }
}
