/*
 * Chooses a DataTemplate for firmware items. Online firmware always gets OnlineTemplate; any other
 * item gets LocalTemplateHeader inside the ComboBox's own content presenter and LocalTemplate
 * everywhere else.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelleVex.Shell.ViewModels
{
    public class FirmwareTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OnlineTemplate { get; set; }
        public DataTemplate LocalTemplate { get; set; }
        public DataTemplate LocalTemplateHeader { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The container must be a ContentPresenter, or the cast throws. A ComboBox as its
            // templated parent marks the closed selection box rather than an item in the drop-down
            // list.
            if (((ContentPresenter)container).TemplatedParent is ComboBox)
            {
                if (item is OnlineFirmware)
                {
                    return OnlineTemplate;
                }
                return LocalTemplateHeader;
            }
            else
            { 
                if (item is OnlineFirmware)
                {
                    return OnlineTemplate;
                }
                return LocalTemplate;
            }
        }
    }
}
