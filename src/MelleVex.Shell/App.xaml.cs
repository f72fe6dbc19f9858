/*
 * Starts the shell in a fixed order. It builds the Unity container with shared event, region,
 * window and localization services and exposes it to ServiceLocator. It then registers every
 * module's localization service and applies the saved language and temperature unit. Only after
 * that does it publish one module-loaded event per plug-in entry type, so subscribers created
 * earlier receive them. Finally it shows the main window, which starts USB watching once its
 * handle exists and auto-connects once loaded; on exit the USB manager is shut down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using CommonServiceLocator;
using melleVex.upTEC;
using melleVex.upTEC.Localization;
using melleVex.UpTemp;
using melleVex.UpTemp.Localization;
using MelleVex.Share;
using MelleVex.Share.Common;
using MelleVex.Share.Localization;
using MelleVex.Share.Services;
using MelleVex.Shell.Localization;
using MelleVex.Shell.Model;
using MelleVex.Shell.Properties;
using MelleVex.Shell.Util;
using MelleVex.Shell.ViewModels;
using MelleVex.Shell.Views;
using Prism.Events;
using Prism.Regions;
using Unity;

namespace MelleVex.Shell
{
    /// <summary>
    /// The start: container and services, localization and unit from the settings, the plug-ins,
    /// then the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The entry type of each plug-in module and its localization service.
        /// </summary>
        private static readonly (Type Entry, Func<ILocalizationService> Localization)[] Plugins =
        {
            (typeof(UpTecPluginEntry), UpTecLocalizationService.GetInstance),
            (typeof(UpTempPluginEntry), UpTempLocalizationService.GetInstance),
        };

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new UnityContainer();
            var eventAggregator = new EventAggregator();
            var regionManager = new RegionManager();
            // Registered both as the interface and as the concrete type, so either kind of
            // dependency resolves to this one aggregator.
            container.RegisterInstance<IEventAggregator>(eventAggregator);
            container.RegisterInstance(eventAggregator);
            container.RegisterInstance<IRegionManager>(regionManager);
            container.RegisterInstance<IOpenedWindowManagementService>(new OpenedWindowManagementService());
            container.RegisterInstance(new LocalizationManager());
            ServiceLocator.SetLocatorProvider(() => new UnityServiceLocator(container));

            // Subscribes to the plug-ins' module events before any is published.
            CommonServices.GetInstance();
            ReconnectionManager.GetInstaince();

            var localizationManager = container.Resolve<LocalizationManager>();
            // The shell registers first: LocalizationManager fills its language list from the
            // first service and reports CurrentLanguage from it, while later services only remove
            // languages they lack.
            localizationManager.Register(ShellLocalizationService.GetInstance());
            foreach (var plugin in Plugins)
                localizationManager.Register(plugin.Localization());
            // Applied after all modules are registered so each one switches; a saved language that
            // any module lacks is ignored.
            if (!string.IsNullOrEmpty(Settings.Default.Language))
                localizationManager.SetLanguage(Settings.Default.Language);

            TemperatureUnitService.GetInstance().CurrentUnit = Settings.Default.SelectedUnit;
            TemperatureDisplay.DegreeUnit = Settings.Default.SelectedUnit;

            // Each entry type is published once, in array order.
            foreach (var plugin in Plugins)
                eventAggregator.GetEvent<ModuleLoadedEvent>().Publish(new ModuleLoadedEventArgs { PluginEntryType = plugin.Entry });

            var window = new MainWindow();
            RegionManager.SetRegionManager(window, regionManager);
            var viewModel = container.Resolve<MainWindowViewModel>();
            window.DataContext = viewModel;
            // The window handle exists only from SourceInitialized on, so the USB manager gets a
            // valid handle here.
            window.SourceInitialized += (s, a) => USBConnectionManager.GetInstance().Init(HwndSource.FromHwnd(new WindowInteropHelper(window).Handle));
            window.Loaded += (s, a) => viewModel.AutoConnect();
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            USBConnectionManager.GetInstance().Shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Lets ServiceLocator resolve from the Unity container.
        /// </summary>
        private class UnityServiceLocator : ServiceLocatorImplBase
        {
            private readonly IUnityContainer _container;

            public UnityServiceLocator(IUnityContainer container) => _container = container;

            /// <summary>
            /// A null key resolves Unity's unnamed default registration.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) => _container.Resolve(serviceType, key);

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => _container.ResolveAll(serviceType);
        }
    }
}
