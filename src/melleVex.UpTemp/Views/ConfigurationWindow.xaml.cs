using System.Windows;
using melleVex.UpTemp.ViewModels;

namespace melleVex.UpTemp.Views
{
    public partial class ConfigurationWindow : Window
    {
        public ConfigurationWindow() => InitializeComponent();

        /// <summary>
        /// Writes the setup; closes with a true result when the device took it.
        /// </summary>
        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (((ConfigurationWindowViewModel)DataContext).Apply())
                DialogResult = true;
        }
    }
}
