using Prism.Mvvm;

namespace MelleVex.Shell.ViewModels
{
    /// <summary>
    /// Firmware offered by the update server for a device type; DFUFile is set once it is
    /// downloaded.
    /// </summary>
    public class OnlineFirmware : BindableBase, IFirmware
    {
        private string _dfuFile;

        public OnlineFirmware(string deviceType) => DeviceType = deviceType;

        public string DeviceType { get; }

        public string DFUFile
        {
            get => _dfuFile;
            set => SetProperty(ref _dfuFile, value);
        }
    }

    /// <summary>
    /// A firmware file the user chooses.
    /// </summary>
    public class LocalFirmware : BindableBase, IFirmware
    {
        private string _dfuFile;

        public string DFUFile
        {
            get => _dfuFile;
            set => SetProperty(ref _dfuFile, value);
        }
    }
}
