/*
 * Code-behind of the option window; it only loads its XAML.
 */
using System.Windows;

namespace MelleVex.Shell.Views
{
    public partial class OptionWindow : Window
    {
        public OptionWindow() => InitializeComponent();
    }
}
