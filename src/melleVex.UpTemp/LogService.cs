/*
 * Keeps a text log of channel fault transitions. CheckAndLog treats a reading exactly equal to
 * -999 as a fault and any other value as normal, and a line is written only when a channel changes
 * state, tracked through the list of channels currently in error. Each line holds the time, sensor
 * type, a one-based channel number and a localized message. The whole list is rejoined into Log
 * and change notification raised, and Clear resets both lists.
 */
using System;
using System.Collections.Generic;
using Prism.Mvvm;
using melleVex.UpTemp.Localization;

namespace melleVex.UpTemp.ViewModels
{
    public class LogService : BindableBase
    {
        public string Log { get; private set; }

        private const double ErrorValue = -999;
        /// <summary>
        /// Channels currently in error; an id is added at most once and removed when the channel
        /// reports a normal value again.
        /// </summary>
        private List<int> _errorChannel = new List<int>();
        private List<string> _logList = new List<string>();

        private static UpTempLocalizationService localizationService = UpTempLocalizationService.GetInstance();

        private void LogError(int channelId, DateTime time, string sensorType)
        {
            if (_errorChannel.IndexOf(channelId) == -1)
            {
                _errorChannel.Add(channelId);
                // The zero-based id is shown one-based, so channel 0 is logged as 1.
                _logList.Add(time + " " + sensorType + " " + (channelId + 1) + " " + localizationService.GetLocalizationString(UpTempLocalizationKey.GoWrong));
                // The full text is rebuilt from every entry on each change, so bindings always see
                // the complete log.
                Log = string.Join("\n", _logList);
                OnPropertyChanged("Log");
            }
        }

        private void LogBack(int channelId, DateTime time, string sensorType)
        {
            if (_errorChannel.IndexOf(channelId) != -1)
            {
                _errorChannel.Remove(channelId);
                _logList.Add(time + " " + sensorType + " " + (channelId + 1) + " " + localizationService.GetLocalizationString(UpTempLocalizationKey.BackOnline));
                Log = string.Join("\n", _logList);
                OnPropertyChanged("Log");
            }
        }

        public void CheckAndLog(int channelId, DateTime time, double value, string sensorType)
        {
            // Exact comparison: -999.0 counts as a fault, while -998.9 counts as normal.
            if (value == ErrorValue)
            {
                LogError(channelId, time, sensorType);
            }
            else
            {
                // Writes nothing for a channel that was not in error, so steady normal readings
                // add no lines.
                LogBack(channelId, time, sensorType);
            }
        }

        public void Clear()
        {
            _errorChannel.Clear();
            _logList.Clear();
            Log = "";
            OnPropertyChanged("Log");
        }
    }
}
