/*
 * Code-behind that only loads the XAML of the channels page.
 */
using System.Windows.Controls;

namespace melleVex.UpTemp.Views
{
    public partial class ChannelsPage : UserControl
    {
        public ChannelsPage() => InitializeComponent();
    }
}
