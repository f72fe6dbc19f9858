using System;
using System.Globalization;
using System.Windows.Data;

namespace MelleVex.Share
{
    /// <summary>
    /// Maps a value to EqualResult or NotEqualResult by comparing string forms case-insensitively
    /// against Value.
    /// </summary>
    public class ValueBaseConverter:IValueConverter
    {
        public object Value { get; set; }

        public object EqualResult { get; set; }

        public object NotEqualResult { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws when Value or the bound value is null; lowercasing uses the current culture.
            return Value.ToString().ToLower() == value.ToString().ToLower() ? EqualResult : NotEqualResult;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns Value only for input matching EqualResult; anything else gives null.
            return value.ToString().ToLower() == EqualResult.ToString().ToLower() ? Value : null;
        }
    }
}
