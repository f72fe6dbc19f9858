/*
 * Keeps one process-wide current temperature unit and converts values between Celsius, Fahrenheit
 * and Kelvin. The single instance is created by the static constructor and returned by
 * GetInstance. Setting CurrentUnit raises TemperatureUnitChangedEvent with the old and new unit.
 * Conversions between Fahrenheit and Kelvin pass through Celsius, and ConverterTemperatureValue
 * picks the helper for a given pair of units.
 */
using System;

namespace MelleVex.Share.Services
{
    public delegate void TemperatureUnitChangedEventHandler(object sender, TemperatureUnitChangedEventArgs e);

    public class TemperatureUnitChangedEventArgs : EventArgs
    {
        public DegreeUnit NewUnit { get; set; }
        public DegreeUnit OldUnit { get; set; }
    }

    public class TemperatureUnitService
    {
        private static TemperatureUnitService _instance;
        public event TemperatureUnitChangedEventHandler TemperatureUnitChangedEvent;

        private TemperatureUnitService() { }
        /// <summary>
        /// Creates the instance once, before any static member is used, so GetInstance never
        /// returns null.
        /// </summary>
        static TemperatureUnitService()
        {
            _instance = new TemperatureUnitService();
        }

        /// <summary>
        /// Holds the default value of DegreeUnit until it is first set.
        /// </summary>
        private DegreeUnit _currentUnit;
        public static TemperatureUnitService GetInstance()
        {
            return _instance;
        }

        public DegreeUnit CurrentUnit
        {
            get
            {
                return _currentUnit;
            }
            set
            {
                // The event is raised on every set, even when the new unit equals the old one, so
                // handlers can receive identical OldUnit and NewUnit.
                DegreeUnit oldUnit = _currentUnit;
                _currentUnit = value;
                TemperatureUnitChangedEvent?.Invoke(
                    this,
                    new TemperatureUnitChangedEventArgs() { OldUnit = oldUnit, NewUnit = value });
            }
        }


        /// <summary>
        /// Example: 100 °C gives 100 × 9 / 5 + 32 = 212 °F; the inverse below maps 212 back to 100.
        /// </summary>
        static public double GetFahrenheitFromCelsius(double c) => c * 9.0 / 5.0 + 32;


        static public double GetCelsiusFromFahrenheit(double f) => (f - 32) * 5.0 / 9;

        static public double GetKelvinFromCelsius(double c) => c + 273.15;

        static public double GetCelsiusFromKelvin(double k) => k - 273.15;

        /// <summary>
        /// Example: 32 °F becomes 0 °C, then 273.15 K.
        /// </summary>
        static public double GetKelvinFromFahrenheit(double f) => GetKelvinFromCelsius(GetCelsiusFromFahrenheit(f));

        static public double GetFahrenheitFromKelvin(double k) => GetFahrenheitFromCelsius(GetCelsiusFromKelvin(k));

        static public double ConverterTemperatureValue(double value, DegreeUnit oldUnit, DegreeUnit newUnit)
        {
            switch (oldUnit)
            {
                case DegreeUnit.Celsius:
                    switch (newUnit)
                    {
                        case DegreeUnit.Celsius:
                            return value;
                        case DegreeUnit.Fahrenheit:
                            return GetFahrenheitFromCelsius(value);
                        case DegreeUnit.Kelvin:
                            return GetKelvinFromCelsius(value);
                    }
                    break;
                case DegreeUnit.Fahrenheit:
                    switch (newUnit)
                    {
                        case DegreeUnit.Celsius:
                            return GetCelsiusFromFahrenheit(value);
                        case DegreeUnit.Fahrenheit:
                            return value;
                        case DegreeUnit.Kelvin:
                            return GetKelvinFromFahrenheit(value);
                    }
                    break;
                case DegreeUnit.Kelvin:
                    switch (newUnit)
                    {
                        case DegreeUnit.Celsius:
                            return GetCelsiusFromKelvin(value);
                        case DegreeUnit.Fahrenheit:
                            return GetFahrenheitFromKelvin(value);
                        case DegreeUnit.Kelvin:
                            return value;
                    }
                    break;
            }

            // Reached when either unit is none of Celsius, Fahrenheit or Kelvin, such as a value
            // cast from an undefined number. Callers get NaN instead of an exception.
            return double.NaN;
        }
    }
}
