using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;
using Pelco.Phoenix.Common.Extensions;

namespace EventMonitorConfigTool.Converters
{
    /// <summary>
    /// Shows an enum value as its Description text, or its name where it has none.
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as Enum)?.GetDescription() ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The values of an enum as choices: Key is the value, Value its Description text.
    /// </summary>
    public class EnumValuesExtension : MarkupExtension
    {
        public EnumValuesExtension(Type type)
        {
            Type = type;
        }

        public Type Type { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Enum.GetValues(Type).Cast<Enum>().Select(value => new KeyValuePair<Enum, string>(value, value.GetDescription())).ToList();
        }
    }
}
