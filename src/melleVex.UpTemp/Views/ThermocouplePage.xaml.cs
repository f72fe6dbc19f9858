/*
 * Code-behind that only loads the XAML of the thermocouple settings page.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class ThermocouplePage : UserControl
    {
        public ThermocouplePage() => InitializeComponent();
    }
}
