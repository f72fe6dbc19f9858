/*
 * Code-behind that only loads the XAML of the thermistor settings page.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class ThermistorPage : UserControl
    {
        public ThermistorPage() => InitializeComponent();
    }
}
