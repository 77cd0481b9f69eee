using System;
using System.Globalization;

namespace Replay.Localization.Base.Contracts
{
    /// <summary>
    /// Formats localized texts; a text whose placeholders do not fit its arguments is returned with the
    /// arguments appended instead of failing.
    /// </summary>
    public static class SafeFormatter
    {
        public static string Format(IFormatProvider provider, string template, params object[] parameters)
        {
            if (template == null)
            {
                return string.Empty;
            }

            if (parameters == null || parameters.Length == 0)
            {
                return template;
            }

            try
            {
                return string.Format(provider ?? CultureInfo.CurrentCulture, template, parameters);
            }
            catch (FormatException)
            {
                return template + " (" + string.Join(", ", parameters) + ")";
            }
        }

        public static string Format(string format, params object[] args)
        {
            return Format(CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// Formats with the culture given, as <see cref="Format(IFormatProvider, string, object[])"/> does.
        /// </summary>
        public static string Format(this CultureInfo culture, string format, params object[] args)
        {
            return Format((IFormatProvider)culture, format, args);
        }

        /// <summary>
        /// Formats the text with the culture given, as <see cref="Format(IFormatProvider, string, object[])"/> does.
        /// </summary>
        public static string Format(this string format, IFormatProvider provider, params object[] args)
        {
            return Format(provider, format, args);
        }
    }
}
