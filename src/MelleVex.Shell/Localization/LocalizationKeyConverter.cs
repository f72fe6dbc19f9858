using System;
using System.Globalization;
using System.Windows.Data;

namespace MelleVex.Shell.Localization
{
    /// <summary>
    /// Shows a ShellLocalizationKey as its text in the current language.
    /// </summary>
    public class LocalizationKeyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is ShellLocalizationKey key ? ShellLocalizationService.GetInstance().GetLocalizationString(key) : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
