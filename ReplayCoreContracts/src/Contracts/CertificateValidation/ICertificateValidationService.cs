namespace Replay.Core.Contracts.CertificateValidation
{
    /// <summary>
    /// Decides which server certificates the Core's outgoing connections accept.
    /// </summary>
    public interface ICertificateValidationService
    {
        void SetupCertificateValidation();
    }
}
