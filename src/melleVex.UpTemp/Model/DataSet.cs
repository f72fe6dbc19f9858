using System;
using Prism.Mvvm;

namespace melleVex.UpTemp.Model
{
    /// <summary>
    /// A data set stored in the logger. Count, its number of samples, grows while it is logged.
    /// </summary>
    public class DataSet : BindableBase
    {
        private uint _count;

        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan Interval { get; set; }

        public uint Count
        {
            get => _count;
            set => SetProperty(ref _count, value);
        }
    }
}
