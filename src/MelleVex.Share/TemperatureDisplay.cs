/*
 * A TextBlock showing a temperature in one unit shared by every instance, plus helpers that map
 * unit symbols to DegreeUnit and back. Temperature is taken as Celsius, and coercion converts and
 * rounds it to the current static unit; Text is bound to the coerced value. Setting the static
 * DegreeUnit makes loaded displays re-coerce and notifies bindings on Unit.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelleVex.Share.Services;

namespace MelleVex.Share
{
	public static class DegreeUnitExtension
    {
		/// <summary>
		/// Null, the Celsius symbol and any unrecognised string all reach the default branch and
		/// give Celsius.
		/// </summary>
		public static DegreeUnit ParseToDegreeUnit(this string name)
        {
			switch (name)
            {
				case "℉":
					return DegreeUnit.Fahrenheit;
				case "K":
					return DegreeUnit.Kelvin;
				case "℃":
				default:
					return DegreeUnit.Celsius;
			}
        }

		public static string GetSymbol(this DegreeUnit unit)
        {
			switch (unit)
            {
				case DegreeUnit.Fahrenheit:
					return "℉";
				case DegreeUnit.Kelvin:
					return "K";
				case DegreeUnit.Celsius:
				default:
					return "℃";
			}
        }
    }


	public class TemperatureDisplay:TextBlock
    {
		public static readonly DependencyProperty TemperatureProperty = DependencyProperty.Register("Temperature", typeof(double), typeof(TemperatureDisplay), new PropertyMetadata(0.0, new PropertyChangedCallback(TemperaturePropertyChangedCallback), new CoerceValueCallback(CoerceTemperature)));
		private static DegreeUnit _degreeUnit = DegreeUnit.Celsius;

		/// <summary>
		/// Reads the shared static unit and always treats the incoming value as Celsius.
		/// CoerceValue reruns this on the stored base value, so repeated unit switches convert from
		/// the same Celsius input instead of compounding; e.g. 36.6789 shown in Celsius becomes
		/// 36.68.
		/// </summary>
		private static object CoerceTemperature(DependencyObject d, object baseValue)
        {
			if (_degreeUnit == DegreeUnit.Celsius)
            {
				return Math.Round((double)baseValue, 2);
			}
			else if (_degreeUnit == DegreeUnit.Kelvin)
            {
				return Math.Round(TemperatureUnitService.GetKelvinFromCelsius((double)baseValue), 2);
			}
            else
            {
				return Math.Round(TemperatureUnitService.GetFahrenheitFromCelsius((double)baseValue), 2);
			}
        }

		private static void TemperaturePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public double Temperature { 
			get => (double)GetValue(TemperatureProperty); 
			set => SetValue(TemperatureProperty, value); 
		}

        #region Static
		/// <summary>
		/// Each instance is subscribed only while it is loaded, so a removed display is not kept.
		/// </summary>
		public static event Action DegreeUnitChangeEvent;
		public static event System.EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

		public static string Unit => _degreeUnit.GetSymbol();

		public static DegreeUnit DegreeUnit
        {
			get => _degreeUnit;
			set
            {
				// Reassigning the current unit returns here, so no display re-coerces and no
				// notification fires.
				if (_degreeUnit == value) return;
				_degreeUnit = value;
				DegreeUnitChangeEvent?.Invoke();
				// WPF binds to static properties through an event with this name and signature, so
				// bindings on Unit refresh after the displays have re-coerced.
				StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Unit)));
			}
        }
        #endregion

        public TemperatureDisplay()
        {
			// Source is the control itself, so the text does not depend on DataContext; F2 prints
			// the coerced value with two decimals.
			Binding binding = new Binding(nameof(Temperature));
			binding.Source = this;
			binding.StringFormat = "F2";
			base.SetBinding(TextProperty, binding);
			// Re-coerces this instance when the shared unit changes so the shown value follows it;
			// on loading it catches up with a change made while it was unloaded.
			Loaded += (s, e) => { DegreeUnitChangeEvent += OnDegreeUnitChange; OnDegreeUnitChange(); };
			Unloaded += (s, e) => DegreeUnitChangeEvent -= OnDegreeUnitChange;
		}

		private void OnDegreeUnitChange() => CoerceValue(TemperatureProperty);
    }
}
