/*
 * Code-behind of the update window; it only loads its XAML.
 */
using System.Windows;

namespace MelleVex.Shell.Views
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow() => InitializeComponent();
    }
}
