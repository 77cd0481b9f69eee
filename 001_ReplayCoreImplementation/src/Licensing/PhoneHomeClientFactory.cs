namespace Replay.Core.Implementation.Licensing
{
    using System.ServiceModel;

    /// <summary>
    /// The phone home client factory.
    /// </summary>
    public class PhoneHomeClientFactory : IPhoneHomeClientFactory
    {
        /// <summary>
        /// The create.
        /// </summary>
        /// <returns>
        /// The <see cref="IPhoneHomeClient"/>.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Dispose will called, but not here.")]
        public IPhoneHomeClient Create()
        {
            // The caller owns the returned client and must dispose it. The CA2000 suppression
            // relies on that.
            return new PhoneHomeClient();
        }

        /// <summary>
        /// The create.
        /// </summary>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        /// <returns>
        /// The <see cref="IPhoneHomeClient"/>.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Dispose will called, but not here.")]
        public IPhoneHomeClient Create(string remoteAddress)
        {
            // The first argument is the class name taken by nameof, so renaming PhoneHomeClient
            // changes the string passed. A null or malformed address makes EndpointAddress throw
            // before any client is made.
            return new PhoneHomeClient(nameof(PhoneHomeClient), new EndpointAddress(remoteAddress));
        }
    }
}
