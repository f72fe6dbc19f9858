/*
 * Contract for a firmware view model that raises property-change notifications and exposes a
 * read-only DFUFile string.
 */
using System.ComponentModel;

namespace MelleVex.Shell.ViewModels
{
    public interface IFirmware : INotifyPropertyChanged
    {

        string DFUFile { get; }
    }
}
