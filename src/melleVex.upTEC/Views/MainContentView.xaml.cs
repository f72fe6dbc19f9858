/*
 * Code-behind of the main content view; it only loads the XAML, and UpTecPlugin assigns its
 * DataContext.
 */
using System.Windows.Controls;

namespace melleVex.upTEC.Views
{
    public partial class MainContentView : UserControl
    {
        public MainContentView() => InitializeComponent();
    }
}
