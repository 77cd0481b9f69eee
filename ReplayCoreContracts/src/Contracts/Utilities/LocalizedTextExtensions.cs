using System;
using System.Globalization;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// Text helpers for localized templates: Int() takes a template as the localized text it is,
    /// SafeFormat fills it in the current culture without failing on a placeholder mismatch.
    /// </summary>
    public static class LocalizedTextExtensions
    {
        public static string Int(this string localizedText)
        {
            return localizedText ?? string.Empty;
        }

        public static string SafeFormat(this string template, params object[] parameters)
        {
            return SafeFormatter.Format(CultureInfo.CurrentCulture, template, parameters);
        }
    }
}
