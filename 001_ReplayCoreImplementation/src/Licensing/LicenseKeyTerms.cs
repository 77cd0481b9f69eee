namespace Replay.Core.Implementation.Licensing
{
    /// <summary>
    /// The terms of a licence key that a licence check looks at.
    /// </summary>
    public class LicenseKeyTerms
    {
        public LicenseExpirationInfo ExpirationInfo { get; set; }
    }
}
