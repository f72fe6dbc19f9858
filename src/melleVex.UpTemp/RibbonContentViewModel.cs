/*
 * Provides ribbon commands that save and load the model's configuration as XML files through file
 * dialogs. While a dialog is shown it is registered with the window management service under the
 * model's serial number, and it is unregistered after the dialog closes, whether the user
 * confirmed or cancelled. Saving writes the model's configuration string and deletes the file if
 * that write throws. Loading reads the whole file, then hands the text to the model; a failure
 * there is logged and reported in a localized message box.
 */
using CommonServiceLocator;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.IO;
using System.Windows.Input;
using MelleVex.Share.Controls;
using MelleVex.Share.Services;
using melleVex.UpTemp.Localization;
using melleVex.UpTemp.Model;
using System.Runtime;
using NLog;

namespace melleVex.UpTemp.ViewModels
{
    public class RibbonContentViewModel : BindableBase
    {

        /// <summary>SaveConfig</summary>
        public ICommand SaveConfigCommand { get; private set; }
        public ICommand LoadConfigCommand { get; private set; }
        /// <summary>Model</summary>
        private UpTempModel _model;

        /// <summary>通知管理モジュール</summary>
        private IEventAggregator _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
        /// <summary>ウィンドウ管理サービス</summary>
        private IOpenedWindowManagementService _owmService = ServiceLocator.Current.GetInstance<IOpenedWindowManagementService>();

        /// <summary>ロガー</summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Constructor</summary>
        public RibbonContentViewModel(UpTempModel model)
        {
            _model = model;
            // Both commands take no parameter and are always executable, since no can-execute
            // check is passed.
            SaveConfigCommand = new DelegateCommand(SaveConfigCommandExecute);
            LoadConfigCommand = new DelegateCommand(LoadConfigCommandExecute);
        }

        #region Method

        /// <summary>SaveConfig</summary>
        private void SaveConfigCommandExecute()
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "Configuration XML file|*.xml";

            // The serial number is the registration key, so the same key must be used for
            // unregistering below.
            _owmService.RegisterOpenedObject(_model.SerialNumber, new OpenedDialog(_model.SerialNumber, sfd));
            if (sfd.ShowDialog() == true)
            {
                // FileMode.Create overwrites an existing file of the same name or creates a new
                // one.
                using (FileStream fs = File.Open(sfd.FileName, FileMode.Create))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    try
                    {
                        sw.Write(_model.GetConfiguratinString());
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Save config failed");
                        // The writer and stream are closed first so the file handle is released
                        // before the partial file is deleted; the using blocks then dispose
                        // objects that are already closed.
                        sw.Close();
                        fs.Close();
                        File.Delete(sfd.FileName);
                    }
                }
            }

            // Runs after both the confirmed and cancelled paths, ending the registration made
            // before the dialog opened.
            _owmService.UnregisterOpenedObject(_model.SerialNumber);
        }

        private void LoadConfigCommandExecute()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Configuration XML file|*.xml";

            _owmService.RegisterOpenedObject(_model.SerialNumber, new OpenedDialog(_model.SerialNumber, ofd));
            if (ofd.ShowDialog() == true)
            {
                using (FileStream fs = File.OpenRead(ofd.FileName))
                using (StreamReader sr = new StreamReader(fs))
                {
                    // The file is read completely and closed by the using blocks, so the model
                    // only ever receives the full text.
                    string configString = sr.ReadToEnd();
                    try
                    {
                        _model.LoadConfigurationString(configString);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Load config failed");
                        // The localization service is fetched only on this error path to build the
                        // message and title.
                        var localization = UpTempLocalizationService.GetInstance();
                        MessageBox.Show(localization.GetLocalizationString(UpTempLocalizationKey.LoadConfigFailed), localization.GetLocalizationString(UpTempLocalizationKey.Error));
                    }
                }
            }

            _owmService.UnregisterOpenedObject(_model.SerialNumber);
        }

        #endregion Method


    }
}
