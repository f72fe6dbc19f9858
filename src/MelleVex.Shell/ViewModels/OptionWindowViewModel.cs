/*
 * Backs the options window: it lists languages and temperature-unit symbols, shows the running
 * assembly's version, and applies and saves language and unit choices to the application settings
 * as soon as they change.
 */
using Prism.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MelleVex.Shell.Properties;
using MelleVex.Share;
using System.Reflection;
using CommonServiceLocator;
using MelleVex.Share.Services;
using MelleVex.Share.Localization;

namespace MelleVex.Shell.ViewModels
{
    public class OptionWindowViewModel : BindableBase
    {
        private static LocalizationManager _localizationManager;
        private readonly string[] _temperatureUnits;
        private string _currentLanguage;
        private string _selectedUnitStr;
        private DegreeUnit _selectedUnit;
        private static readonly TemperatureUnitService temperatureUnitService;
        /// <summary>
        /// Both services are resolved once for the type and shared by every instance.
        /// </summary>
        static OptionWindowViewModel()
        {
           temperatureUnitService = TemperatureUnitService.GetInstance();
            _localizationManager =ServiceLocator.Current.GetInstance<LocalizationManager>();
           
        }
        public ObservableCollection<string> Languages
        {
            get => _localizationManager.Languages;
        }

        public string[] TemperatureUnits
        {
            get => _temperatureUnits;
        }

        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                // Every assignment, even of the same language, is applied to the localization
                // manager and saved.
                SetProperty(ref _currentLanguage, value);
                _localizationManager.SetLanguage(value);
                Settings.Default.Language = value;
                Settings.Default.Save();
            }
        }
        public string SelectedUnitStr
        {
            get => _selectedUnitStr;
            set
            {
                // The early return skips parsing and saving when the same symbol is chosen again.
                if (_selectedUnitStr == value)
                    return;
                SetProperty(ref _selectedUnitStr, value);
                // The symbol is parsed back to a DegreeUnit. The SelectedUnit setter then pushes
                // it to TemperatureDisplay, the unit service and the saved settings.
                SelectedUnit = value.ParseToDegreeUnit();
            }
        }

        private DegreeUnit SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                if (_selectedUnit == value)
                    return;
                SetProperty(ref _selectedUnit, value);
                TemperatureDisplay.DegreeUnit = value;
                temperatureUnitService.CurrentUnit = value;
                Settings.Default.SelectedUnit = value;
                Settings.Default.Save();
            }
        }
        public string CurrentVersion { get; private set; }
        /// <summary>
        /// Fields are filled directly rather than through the setters, so opening the window saves
        /// nothing. The unit list holds one symbol per DegreeUnit value, in enum order.
        /// </summary>
        public OptionWindowViewModel()
        {
            _temperatureUnits = Enum.GetValues(typeof(DegreeUnit)).OfType<DegreeUnit>().Select(d => d.GetSymbol()).ToArray();
            _selectedUnit = Settings.Default.SelectedUnit;
            _selectedUnitStr = _selectedUnit.GetSymbol();
            _currentLanguage = _localizationManager.CurrentLanguage;
            // The version of this program's own assembly, melleVex.exe.
            CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
