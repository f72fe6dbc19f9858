/*
 * Code-behind that only loads the XAML of the RTD settings page.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class RtdPage : UserControl
    {
        public RtdPage() => InitializeComponent();
    }
}
