// Stand-in for the Prism library (MVVM, commands, events, regions), which is not served here. It
// holds only the members that melleVex calls, written from those calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Prism.Mvvm
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged when a property changes.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged; returns false when it was already equal.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Prism.Commands
{
    /// <summary>
    /// A command that calls delegates. CanExecuteChanged is raised on the thread that created the
    /// command, whichever thread asks for it.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public DelegateCommand(Action execute) : this(execute, () => true) { }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute();

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged()
        {
            if (_context == null || _context == SynchronizationContext.Current)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else
                _context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        }
    }
}

namespace Prism.Events
{
    public enum ThreadOption
    {
        /// <summary>The subscriber is called on the publishing thread.</summary>
        PublisherThread,
        /// <summary>The call is posted to the UI thread of the event aggregator.</summary>
        UIThread
    }

    public abstract class EventBase
    {
        /// <summary>
        /// The UI context that UIThread subscribers are called on; set by the event aggregator.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<Tuple<Action<TPayload>, ThreadOption>> _subscribers = new List<Tuple<Action<TPayload>, ThreadOption>>();

        public void Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            lock (_subscribers)
                _subscribers.Add(Tuple.Create(action, threadOption));
        }

        public void Publish(TPayload payload)
        {
            Tuple<Action<TPayload>, ThreadOption>[] subscribers;
            lock (_subscribers)
                subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers)
            {
                if (subscriber.Item2 == ThreadOption.UIThread && SynchronizationContext != null)
                    SynchronizationContext.Post(_ => subscriber.Item1(payload), null);
                else
                    subscriber.Item1(payload);
            }
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Holds one instance of each event type. Create it on the UI thread: its context is the one
    /// UIThread subscribers are called on.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                    _events[typeof(TEventType)] = existing = new TEventType { SynchronizationContext = _context };
                return (TEventType)existing;
            }
        }
    }
}

namespace Prism.Regions
{
    /// <summary>
    /// A named place in a view that shows one active view at a time.
    /// </summary>
    public interface IRegion
    {
        IEnumerable<object> Views { get; }
        IEnumerable<object> ActiveViews { get; }
        void Add(object view);
        void Activate(object view);
        void Deactivate(object view);
    }

    public interface IRegionCollection
    {
        /// <summary>
        /// The region of that name; throws KeyNotFoundException when there is none.
        /// </summary>
        IRegion this[string regionName] { get; }
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        IRegionManager CreateRegionManager();
    }

    /// <summary>
    /// A region on a ContentControl: the active view is its content.
    /// </summary>
    internal class ContentControlRegion : IRegion
    {
        private readonly ContentControl _host;
        private readonly List<object> _views = new List<object>();

        public ContentControlRegion(ContentControl host) => _host = host;

        public ContentControl Host => _host;

        public IEnumerable<object> Views => _views.ToArray();

        public IEnumerable<object> ActiveViews => _host.Content == null ? new object[0] : new[] { _host.Content };

        public void Add(object view)
        {
            if (!_views.Contains(view))
                _views.Add(view);
        }

        public void Activate(object view)
        {
            if (!_views.Contains(view))
                throw new ArgumentException("The view is not in the region");
            _host.Content = view;
        }

        public void Deactivate(object view)
        {
            if (_host.Content == view)
                _host.Content = null;
        }
    }

    /// <summary>
    /// Keeps the regions of a view. The attached RegionName marks a ContentControl as a region; it
    /// joins the region manager set on it or on one of its logical ancestors, whichever is set last.
    /// </summary>
    public class RegionManager : IRegionManager, IRegionCollection
    {
        private readonly Dictionary<string, IRegion> _regions = new Dictionary<string, IRegion>();

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, (d, e) => Join(d)));

        public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
            "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null, (d, e) => JoinTree(d)));

        public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

        public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);

        public static void SetRegionManager(DependencyObject element, IRegionManager value) => element.SetValue(RegionManagerProperty, value);

        public static IRegionManager GetRegionManager(DependencyObject element) => (IRegionManager)element.GetValue(RegionManagerProperty);

        public IRegionCollection Regions => this;

        public IRegion this[string regionName]
        {
            get
            {
                lock (_regions)
                {
                    if (_regions.TryGetValue(regionName, out var region))
                        return region;
                }
                throw new KeyNotFoundException($"The region manager does not contain the region \"{regionName}\"");
            }
        }

        public IRegionManager CreateRegionManager() => new RegionManager();

        private static void JoinTree(DependencyObject element)
        {
            Join(element);
            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                JoinTree(child);
        }

        /// <summary>
        /// Adds a named ContentControl to the nearest region manager above or on it.
        /// </summary>
        private static void Join(DependencyObject element)
        {
            var name = GetRegionName(element);
            if (!(element is ContentControl host) || string.IsNullOrEmpty(name))
                return;
            for (DependencyObject node = element; node != null; node = LogicalTreeHelper.GetParent(node))
            {
                if (GetRegionManager(node) is RegionManager manager)
                {
                    lock (manager._regions)
                    {
                        if (!(manager._regions.TryGetValue(name, out var region) && ((ContentControlRegion)region).Host == host))
                            manager._regions[name] = new ContentControlRegion(host);
                    }
                    return;
                }
            }
        }
    }
}
