/*
 * Code-behind of the support window; it only loads its XAML.
 */
using System.Windows;

namespace MelleVex.Shell.Views
{
    public partial class SupportWindow : Window
    {
        public SupportWindow() => InitializeComponent();
    }
}
