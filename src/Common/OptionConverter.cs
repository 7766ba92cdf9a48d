using System;
using System.Globalization;
using System.Windows.Data;

namespace MUC.Common
{
    /// <summary>
    /// Checks the radio button whose ConverterParameter is the bound option, and sets the option to it when checked.
    /// </summary>
    public class OptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? int.Parse((string)parameter, CultureInfo.InvariantCulture) : Binding.DoNothing;
        }
    }
}
