/*
 * Defines a configurator for a string font family setting that, beyond IConfigurator<string>,
 * lists the suitable values as a StringCollection.
 */
namespace Replay.Core.Implementation.Reporting.Configuring
{
    using System.Diagnostics.CodeAnalysis;
    using Common.Contracts.CollectionDataContracts;
    using Core.Contracts.Configuring;

    public interface IFontFamilyConfigurator : IConfigurator<string>
    {
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Should be a method because behaves as a method")]
        StringCollection GetSuitableValues();
    }
}
