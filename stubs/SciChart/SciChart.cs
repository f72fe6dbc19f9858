// Stand-in for the SciChart chart library (a renderer), which is not served here. It holds only the
// members the plug-ins use: data series keep their points, renderable series carry their settings,
// and nothing is drawn; the views list the series in plain WPF panels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Abt.Controls.SciChart.Model.DataSeries;

namespace Abt.Controls.SciChart
{
    /// <summary>
    /// The visible range of a date axis.
    /// </summary>
    public class DateRange
    {
        public DateRange(DateTime min, DateTime max)
        {
            Min = min;
            Max = max;
        }

        public DateTime Min { get; set; }
        public DateTime Max { get; set; }

        public override string ToString() => $"{Min:T} - {Max:T}";
    }
}

namespace Abt.Controls.SciChart.ChartModifiers
{
    /// <summary>
    /// The group of chart interactions (zoom, pan) of a chart.
    /// </summary>
    public class ModifierGroup
    {
    }
}

namespace Abt.Controls.SciChart.Model.DataSeries
{
    public interface IDataSeries
    {
        string SeriesName { get; set; }
        int Count { get; }
        IList XValues { get; }
        IList YValues { get; }
    }

    public interface IDataSeries<TX, TY> : IDataSeries
    {
        new IList<TX> XValues { get; }
        new IList<TY> YValues { get; }
        void Append(TX x, TY y);
        void Append(TX x, params TY[] y);
        void Append(IEnumerable<TX> x, IEnumerable<TY> y);
        void Remove(TX x);
        void Clear();
    }

    /// <summary>
    /// Points (x, y) in the order appended. Appending, removing and clearing may happen on
    /// different threads.
    /// </summary>
    public class XyDataSeries<TX, TY> : IDataSeries<TX, TY>
    {
        private readonly List<TX> _x = new List<TX>();
        private readonly List<TY> _y = new List<TY>();

        public string SeriesName { get; set; }

        public int Count
        {
            get
            {
                lock (_x)
                    return _x.Count;
            }
        }

        public IList<TX> XValues => _x;
        public IList<TY> YValues => _y;
        IList IDataSeries.XValues => _x;
        IList IDataSeries.YValues => _y;

        public void Append(TX x, TY y)
        {
            lock (_x)
            {
                _x.Add(x);
                _y.Add(y);
            }
        }

        /// <summary>
        /// Appends the first y value; the others would belong to further y series.
        /// </summary>
        public void Append(TX x, params TY[] y) => Append(x, y[0]);

        public void Append(IEnumerable<TX> x, IEnumerable<TY> y)
        {
            lock (_x)
            {
                foreach (var point in x.Zip(y, Tuple.Create))
                {
                    _x.Add(point.Item1);
                    _y.Add(point.Item2);
                }
            }
        }

        /// <summary>
        /// Removes the point at x.
        /// </summary>
        public void Remove(TX x)
        {
            lock (_x)
            {
                int index = _x.IndexOf(x);
                if (index >= 0)
                {
                    _x.RemoveAt(index);
                    _y.RemoveAt(index);
                }
            }
        }

        public void Clear()
        {
            lock (_x)
            {
                _x.Clear();
                _y.Clear();
            }
        }
    }
}

namespace Abt.Controls.SciChart.Visuals.RenderableSeries
{
    /// <summary>
    /// A series as a chart shows it.
    /// </summary>
    public interface IRenderableSeries
    {
        IDataSeries DataSeries { get; set; }
    }

    public class FastLineRenderableSeries : IRenderableSeries
    {
        private bool _isVisible = true;

        public IDataSeries DataSeries { get; set; }
        public string YAxisId { get; set; }
        public int StrokeThickness { get; set; }
        public Color SeriesColor { get; set; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible == value)
                    return;
                _isVisible = value;
                IsVisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsVisibleChanged;
    }
}
