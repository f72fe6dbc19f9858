/*
 * Defines the keys for the shell's localized strings and ties one shared localization service to
 * them. ShellLocalizationService creates its single instance in its static constructor, passing
 * "Shell" to the base. In the same step it hands that instance to LocalizationShell through
 * ResiterService. The static _service used by LocalizationShell is therefore set only once
 * ShellLocalizationService is first touched. LocalString takes that same instance from GetInstance
 * and can be given a key when constructed.
 */
using MelleVex.Share.Localization;

namespace MelleVex.Shell.Localization
{
    public enum ShellLocalizationKey
    {
        Connection,
        Option,
        Update,
        Support,
        Help,
        Settings,
        Units,
        Languages,
        About,
        SelectDeviceTitle,
        SerialNumber,
        FriendlyName,
        Description,
        DisOrConnect,
        Refresh,
        OK,
        Cancel,
        SupportDescriptionFirst,
        SupportDescriptionLast,
        Info,
        CopyToClipboard,
        SaveToDisk,
        CurrentVersion,
        LatestVersion,
        Download,
        UpToDate,
        CanUpdate,
        VersionNotFound,
        Blank,
        FirmwareUpdate,
        File,
        FirmwareDescription,
        Search,
        Failed,
        Abort,
        Program,
        SelectAll,
        
        DefaultStatusMessage,
        DownloadFirmwareProgressMessage,
        DownloadFirmwareSucceededMessage,
        DownloadFirmwareFailedMessage,
        Warning,
        Error,
        DisconnectMessage,
        ConnectFailed,
        SaveFileFailed,
        ReadErrorFileFailed,
        Reconnection,
        CancelReconnection,
        CancelAllReconnection,
        ReconnectionTime,
    }
    public class LocalizationShell : LocalizationClassTemplate<ShellLocalizationKey>
    {
        /// <summary>
        /// Assigns the static _service; the only caller here is ShellLocalizationService's static
        /// constructor, so the assignment happens when that type is first used.
        /// </summary>
        public static void ResiterService(ILocalizationService service)
        {
            _service = service;
        }
    }

    public class LocalString : LocalizationExtensionTemplate<ShellLocalizationKey>
    {
        public LocalString() : base(ShellLocalizationService.GetInstance())
        {

        }
        /// <summary>
        /// Sets Kind after the base constructor has received the shared service, so the instance is
        /// bound to both the service and one key.
        /// </summary>
        public LocalString(ShellLocalizationKey kind) : base(ShellLocalizationService.GetInstance())
        {
            base.Kind = kind;
        }
    }

    public class ShellLocalizationService : LocalizationServiceTemplate<ShellLocalizationKey>
    {

        private static ShellLocalizationService _instance;

        private ShellLocalizationService() : base("Shell")
        {

        }

        /// <summary>
        /// Runs once, before the first use of the type, so GetInstance always returns this instance
        /// and registration with LocalizationShell happens exactly once.
        /// </summary>
        static ShellLocalizationService()
        {
            _instance = new ShellLocalizationService();
            LocalizationShell.ResiterService(_instance);
        }

        public static ShellLocalizationService GetInstance()
        {
            return _instance;
        }
    }
}
