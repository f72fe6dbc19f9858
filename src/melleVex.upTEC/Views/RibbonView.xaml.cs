/*
 * Code-behind of the ribbon view; it only loads the XAML, and UpTecPlugin assigns its DataContext.
 */
using System.Windows.Controls;

namespace melleVex.upTEC.Views
{
    public partial class RibbonView : UserControl
    {
        public RibbonView() => InitializeComponent();
    }
}
