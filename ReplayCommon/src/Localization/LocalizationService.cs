/*
 * Holds the program's current culture, which starts as the UI culture at construction. On each
 * real change it also becomes the UI culture of new threads and of the calling thread, and then
 * the change event is raised.
 */
using System;
using System.Globalization;
using System.Threading;
using Replay.Localization.Base.Contracts;

namespace Replay.Localization
{
    /// <summary>
    /// Keeps the current culture of the program and tells when it changes.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

        public event EventHandler<LocalizationEventArgs> CurrentCultureChanged;

        public CultureInfo CurrentCulture
        {
            get { return _currentCulture; }

            set
            {
                // Null or an equal culture changes nothing and raises no event.
                if (value == null || Equals(value, _currentCulture))
                {
                    return;
                }

                _currentCulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
                Thread.CurrentThread.CurrentUICulture = value;

                var handler = CurrentCultureChanged;
                if (handler != null)
                {
                    handler(this, new LocalizationEventArgs(value));
                }
            }
        }
    }
}
