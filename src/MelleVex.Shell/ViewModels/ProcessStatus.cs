/*
 * Lists four states a process can be in: normal, complete, error, processing.
 */
namespace MelleVex.Shell.ViewModels
{
    public enum ProcessStatus
    {
        Normal,
        Complete,
        Error,
        Processing
    }
}
