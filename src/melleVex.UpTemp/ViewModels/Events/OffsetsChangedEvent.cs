using Prism.Events;

namespace melleVex.UpTemp.ViewModels.Events
{
    public class OffsetsChangedEventArgs
    {
        public string SerialNumber { get; set; }

        /// <summary>
        /// The offsets of the 8 channels, index 0 for channel 1, in the current unit.
        /// </summary>
        public double[] Values { get; set; }
    }

    /// <summary>
    /// Published on the UI thread when the offsets of a device were written.
    /// </summary>
    public class OffsetsChangedEvent : PubSubEvent<OffsetsChangedEventArgs>
    {
    }
}
