using System;
using System.Globalization;
using System.Windows.Data;

namespace Flashback.UI.Helpers
{
    /// <summary>
    /// Shows a stored time (kept in UTC; read back from a space's database as Unspecified) in the
    /// user's local time. Local times and other values pass unchanged.
    /// </summary>
    [ValueConversion(typeof(DateTime), typeof(DateTime))]
    public class LocalTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime time && time.Kind != DateTimeKind.Local)
            {
                return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime time && time.Kind == DateTimeKind.Local)
            {
                return time.ToUniversalTime();
            }

            return value;
        }
    }
}
