using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.License
{
    /// <summary>
    /// Represents an entity that handles generation and validation of trial license request for the appliance
    /// </summary>
    public interface IApplianceTrialLicenseProviderFactory
    {
        /// <summary>
        /// Gets a trial license provider for the appliance
        /// </summary>
        /// <returns>A trial license provider for the appliance</returns>
        [SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It has to be a method" )]
        IApplianceTrialLicenseProvider GetApplianceTrialLicenseProvider();
    }
}
