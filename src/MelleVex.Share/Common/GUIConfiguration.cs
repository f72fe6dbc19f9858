/*
 * Keeps the view settings of each device (chart span, interval unit, display mode flag) keyed by
 * serial number and saves them as XML. The shared instance reads its file under the user's local
 * application data once, when it is built. Callers read through the indexer, which hands back a
 * new default object for an unknown serial number. They write changed objects back through the
 * indexer and call Save to rewrite the whole file. The indexer and Save lock the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MelleVex.Share.Common
{
    /// <summary>
    /// Unit of the logging interval.
    /// </summary>
    public enum MeasurementUnit
    {
        Seconds,
        Minutes,
        Hours,
        Days
    }

    /// <summary>
    /// The view settings kept per device.
    /// </summary>
    public class GUIConfiguration
    {
        public string SerialNumber { get; set; }
        /// <summary>
        /// Ten seconds of chart are shown until a device has a stored setting.
        /// </summary>
        public TimeSpan MainChartDisplayDuration { get; set; } = TimeSpan.FromSeconds(10);
        public MeasurementUnit CurrentUnit { get; set; } = MeasurementUnit.Seconds;
        public bool IsChartDisplayMode { get; set; } = true;
    }

    /// <summary>
    /// The view settings of every device by serial number, kept in a file. An unknown serial number
    /// gets the defaults.
    /// </summary>
    public class GUIConfigurationManager
    {
        private static readonly GUIConfigurationManager _instance = new GUIConfigurationManager(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Thorlabs", "melleVex", "GUIConfiguration.xml"));

        private readonly string _fileName;
        private readonly Dictionary<string, GUIConfiguration> _configurations = new Dictionary<string, GUIConfiguration>();

        public static GUIConfigurationManager GetInstance() => _instance;

        /// <summary>
        /// Loads the settings saved in the file; a missing or unreadable file gives none.
        /// </summary>
        public GUIConfigurationManager(string fileName)
        {
            _fileName = fileName;
            try
            {
                // A missing or malformed attribute throws and stops the loop; elements read before
                // it stay loaded.
                foreach (var element in XElement.Load(fileName).Elements(nameof(GUIConfiguration)))
                {
                    var configuration = new GUIConfiguration
                    {
                        SerialNumber = (string)element.Attribute(nameof(GUIConfiguration.SerialNumber)),
                        MainChartDisplayDuration = (TimeSpan)element.Attribute(nameof(GUIConfiguration.MainChartDisplayDuration)),
                        CurrentUnit = (MeasurementUnit)Enum.Parse(typeof(MeasurementUnit), (string)element.Attribute(nameof(GUIConfiguration.CurrentUnit))),
                        IsChartDisplayMode = (bool)element.Attribute(nameof(GUIConfiguration.IsChartDisplayMode)),
                    };
                    // A repeated serial number keeps its last element.
                    _configurations[configuration.SerialNumber] = configuration;
                }
            }
            catch (Exception)
            {
            }
        }

        public GUIConfiguration this[string serialNumber]
        {
            get
            {
                // The default for an unknown serial number is not stored, so edits to it are lost
                // unless assigned back through the setter.
                lock (_configurations)
                    return _configurations.TryGetValue(serialNumber, out var configuration) ? configuration : new GUIConfiguration { SerialNumber = serialNumber };
            }
            set
            {
                lock (_configurations)
                    _configurations[serialNumber] = value;
            }
        }

        public void Save()
        {
            // The folders may not exist yet, and saving the XML does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(_fileName));
            lock (_configurations)
            {
                // Loading never checks this root name and reads only the GUIConfiguration
                // children. TimeSpan attributes are written in the XML duration form that the
                // loading cast reads back, and the unit is written by name for Enum.Parse.
                new XElement("GUIConfigurations", _configurations.Values.Select(c => new XElement(nameof(GUIConfiguration),
                    new XAttribute(nameof(c.SerialNumber), c.SerialNumber),
                    new XAttribute(nameof(c.MainChartDisplayDuration), c.MainChartDisplayDuration),
                    new XAttribute(nameof(c.CurrentUnit), c.CurrentUnit),
                    new XAttribute(nameof(c.IsChartDisplayMode), c.IsChartDisplayMode)))).Save(_fileName);
            }
        }
    }
}
