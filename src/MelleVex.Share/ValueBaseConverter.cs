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
            // Throws when Value is null; a null bound value gives NotEqualResult. Lowercasing uses
            // the current culture.
            return Value.ToString().ToLower() == value?.ToString().ToLower() ? EqualResult : NotEqualResult;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns Value only for input matching EqualResult; anything else leaves the source as
            // it is.
            return value.ToString().ToLower() == EqualResult.ToString().ToLower() ? Value : Binding.DoNothing;
        }
    }
}
