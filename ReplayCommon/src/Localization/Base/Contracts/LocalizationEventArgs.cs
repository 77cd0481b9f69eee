/*
 * Carries the newly set culture to handlers of a culture change.
 */
using System;
using System.Globalization;

namespace Replay.Localization.Base.Contracts
{
    public class LocalizationEventArgs : EventArgs
    {
        public LocalizationEventArgs(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; private set; }
    }
}
