using System.Windows;
using MelleVex.Shell.ViewModels;

namespace MelleVex.Shell.Views
{
    public partial class SelectDeviceWindow : Window
    {
        public SelectDeviceWindow() => InitializeComponent();

        /// <summary>
        /// Applies the choice, then closes with a true result.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e)
        {
            ((SelectDeviceWindowViewModel)DataContext).ConfirmCommand.Execute(null);
            DialogResult = true;
        }
    }
}
