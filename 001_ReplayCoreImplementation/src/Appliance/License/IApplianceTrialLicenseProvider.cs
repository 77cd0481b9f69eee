using System.Diagnostics.CodeAnalysis;

namespace Replay.Core.Implementation.Appliance.License
{
    /// <summary>
    /// Represents an entity that handles generation and validation of trial license request for the appliance
    /// </summary>
    public interface IApplianceTrialLicenseProvider
    {
        /// <summary>
        /// Gets a trial license for the appliance
        /// </summary>
        /// <returns>A trial license contract for the appliance</returns>
        [SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It has to be a method" )]
        string GetApplianceTrialLicense();
    }
}
