using System;
using System.Globalization;

namespace Replay.Localization.Base.Contracts
{
    /// <summary>
    /// Holds the culture in which the program speaks to people.
    /// </summary>
    public interface ILocalizationService
    {
        CultureInfo CurrentCulture { get; set; }

        event EventHandler<LocalizationEventArgs> CurrentCultureChanged;
    }
}
