// Stand-in for Phoenix.Common's extension methods (Pelco.Phoenix.Common.Extensions) that use no WPF type.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Pelco.Phoenix.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when the text is neither null nor empty.
        /// </summary>
        public static bool HasValue(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The member's Description attribute, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field?.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes != null && attributes.Length > 0 ? ((DescriptionAttribute)attributes[0]).Description : value.ToString();
        }
    }

    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
