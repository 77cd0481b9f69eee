using System;

namespace Replay.Common.Contracts.Utilities
{
    /// <summary>
    /// Checks of enum values that came from outside (another Core, a stored setting).
    /// </summary>
    public static class EnumExtension
    {
        /// <summary>
        /// Whether the number is the value of a member of <typeparamref name="T"/>.
        /// </summary>
        public static bool IsEnumDefined<T>(int value) where T : struct
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException(typeof(T).FullName + " is not an enum.");
            }

            return Enum.IsDefined(typeof(T), Enum.ToObject(typeof(T), value));
        }

        /// <summary>
        /// The text of the value's [Description] attribute; its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            string name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field == null ? null : (System.ComponentModel.DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute));
            return attribute != null ? attribute.Description : name;
        }
    }
}
