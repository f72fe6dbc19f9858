/*
 * Code-behind that only loads the XAML of the main view.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class MainContentView : UserControl
    {
        public MainContentView() => InitializeComponent();
    }
}
