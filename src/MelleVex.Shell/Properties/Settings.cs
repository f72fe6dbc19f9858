using System.Configuration;
using MelleVex.Share;

namespace MelleVex.Shell.Properties
{
    /// <summary>
    /// The user settings of the program.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The friendly names of the devices by serial number, as DataContract XML.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string FirendlyName
        {
            get => (string)this[nameof(FirendlyName)];
            set => this[nameof(FirendlyName)] = value;
        }

        /// <summary>
        /// The serial number of the device selected at exit.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string SelectedDevice
        {
            get => (string)this[nameof(SelectedDevice)];
            set => this[nameof(SelectedDevice)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("Celsius")]
        public DegreeUnit SelectedUnit
        {
            get => (DegreeUnit)this[nameof(SelectedUnit)];
            set => this[nameof(SelectedUnit)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Language
        {
            get => (string)this[nameof(Language)];
            set => this[nameof(Language)] = value;
        }
    }
}
