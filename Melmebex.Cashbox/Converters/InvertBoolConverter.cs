using System;
using System.Globalization;
using System.Windows.Data;

namespace Melmebex.Cashbox.Converters
{
    /// <summary>
    /// true -> false и наоборот (кнопки недоступны, пока идёт операция)
    /// </summary>
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
