/*
 * Loads the current error log written by NLog and shows it, with commands to copy it to the
 * clipboard or save it as a text file. InitLog runs in the constructor after both commands exist,
 * because setting Log refreshes their enabled state. Both commands are disabled while the log is
 * null or empty, for example when no error file exists.
 */
using Microsoft.Win32;
using NLog;
using NLog.Targets;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.IO;
using System.Windows;
using MelleVex.Shell.Localization;
using MelleVex.Share.Controls;
using MessageBox = MelleVex.Share.Controls.MessageBox;

namespace MelleVex.Shell.ViewModels {
    public class SupportWindowViewModel:BindableBase {
        private static ShellLocalizationService _localizationService = ShellLocalizationService.GetInstance();
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private bool _isExpanded= false;
        public bool IsExpanded {
            get {
                return _isExpanded;
            } set {
                SetProperty(ref _isExpanded, value);
            }
        }
        private string _log;
        /// <summary>
        /// The setter uses both commands, which is why the constructor creates them before InitLog
        /// assigns this property.
        /// </summary>
        public string Log {
            get {
                return _log;
            }
            set {
                SetProperty(ref _log, value);
                CopyToClipboardCommand.RaiseCanExecuteChanged();
                SaveToFileCommand.RaiseCanExecuteChanged();
            }
        }
        public DelegateCommand CopyToClipboardCommand { get; private set; }
        public DelegateCommand SaveToFileCommand { get; private set; }

        public SupportWindowViewModel() {
            CopyToClipboardCommand = new DelegateCommand(CopyToClipboardCommandExecute, CopyToClipboardCommandCanExecute);
            SaveToFileCommand = new DelegateCommand(SaveToFileCommandExecute, SaveToFileCommandCanExecute);
            InitLog();
        }
        private void CopyToClipboardCommandExecute() {
            Clipboard.SetText(Log);
        }
        private bool CopyToClipboardCommandCanExecute() {
            return !string.IsNullOrEmpty(Log);
        }
        private void SaveToFileCommandExecute() {
            SaveFileDialog saveFileDialog = new SaveFileDialog {
                Filter = "Normal text file (*.txt)|*.txt",
                FileName = "log"
            };
            // ShowDialog returns null or false when the user cancels, and then nothing is written.
            bool? result = saveFileDialog.ShowDialog();
            if (result == true) {
                try {
                    // File.Create overwrites an existing file of the same name.
                    using (FileStream fileStream = File.Create(saveFileDialog.FileName)) {
                        using (StreamWriter sw = new StreamWriter(fileStream)) {
                            sw.Write(Log);
                        }
                    }
                } catch (Exception ex) {
                    // A write failure is reported to the user and logged instead of being thrown
                    // out of the command.
                    MessageBox.Show(_localizationService.GetLocalizationString(ShellLocalizationKey.SaveFileFailed),
                        _localizationService.GetLocalizationString(ShellLocalizationKey.Error));
                    logger.Error(ex, "save error file failed");
                }
            }
        }
        private bool SaveToFileCommandCanExecute() {
            return !string.IsNullOrEmpty(Log);
        }

        private void InitLog() {
            // Expects the NLog configuration to define a file target named "errorfile".
            FileTarget fileTarget = (FileTarget)LogManager.Configuration.FindTargetByName("errorfile");
            LogEventInfo info = new LogEventInfo {
                TimeStamp = DateTime.Now
            };
            // The file name layout is rendered with the current time, so a date-based name points
            // at the current log file.
            string path = fileTarget.FileName.Render(info);
            if (!File.Exists(path)) return;
            try {
                // FileShare.ReadWrite lets the file be read while NLog may still hold it open for
                // writing.
                using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (StreamReader sr = new StreamReader(fileStream)) {
                        Log = sr.ReadToEnd();
                        
                    } 
                }
            } catch (Exception ex) {
                MessageBox.Show(_localizationService.GetLocalizationString(ShellLocalizationKey.ReadErrorFileFailed),
                    _localizationService.GetLocalizationString(ShellLocalizationKey.Error));
                logger.Error(ex, "read error file failed");
            }
        }
    }
}
