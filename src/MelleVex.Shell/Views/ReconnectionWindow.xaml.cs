/*
 * Code-behind of the reconnection window; it only loads its XAML.
 */
using System.Windows;

namespace MelleVex.Shell.Views
{
    public partial class ReconnectionWindow : Window
    {
        public ReconnectionWindow() => InitializeComponent();
    }
}
