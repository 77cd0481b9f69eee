using System.Globalization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Replay.Localization.Base.Contracts
{
    /// <summary>
    /// Turns enumeration values into the texts shown to a person.
    /// </summary>
    public static class EnumLocalizationExtensions
    {
        /// <summary>
        /// The value's description where it has one, else its name in words ("IntegrityCheck" gives
        /// "Integrity check"); placeholders in the text are replaced by the replacements given.
        /// </summary>
        public static string ToLocalizedString(this Enum value, IDictionary<string, string> placeholdersReplacements = null)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var description = field == null
                ? null
                : field.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>().Select(x => x.Description).FirstOrDefault();
            var text = description ?? ToWords(name);

            if (placeholdersReplacements != null)
            {
                foreach (var replacement in placeholdersReplacements)
                {
                    text = text.Replace(replacement.Key, replacement.Value);
                }
            }

            return text;
        }

        /// <summary>
        /// The value's description (its [Description] text, else its name in words) for the culture given; the
        /// descriptions are not translated, so every culture gets the same text.
        /// </summary>
        public static string GetEnumDescription(this Enum value, CultureInfo culture)
        {
            return ToLocalizedString(value);
        }

        private static string ToWords(string name)
        {
            var builder = new StringBuilder(name.Length + 8);
            for (var index = 0; index < name.Length; index++)
            {
                var current = name[index];
                if (index > 0 && char.IsUpper(current) && (char.IsLower(name[index - 1]) || (index + 1 < name.Length && char.IsLower(name[index + 1]))))
                {
                    builder.Append(' ');
                    // An abbreviation keeps its capitals.
                    builder.Append(index + 1 < name.Length && char.IsUpper(name[index + 1]) ? current : char.ToLowerInvariant(current));
                }
                else
                {
                    builder.Append(current == '_' ? ' ' : current);
                }
            }

            return builder.ToString();
        }
    }
}
