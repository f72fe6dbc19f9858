/*
 * Code-behind that only loads the XAML of the plug-in's top view.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class RibbonView : UserControl
    {
        public RibbonView() => InitializeComponent();
    }
}
