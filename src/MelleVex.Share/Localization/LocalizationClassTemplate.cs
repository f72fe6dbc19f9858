using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace MelleVex.Share.Localization
{
    /// <summary>
    /// The texts of one module in the loaded languages.
    /// </summary>
    public interface ILocalizationService
    {
        string GetLocalizationString<TLocalizationKeyEnum>(TLocalizationKeyEnum key);
        IReadOnlyList<string> Languages { get; }
        string CurrentLanguage { get; }
        void SetLanguage(string language);
    }

    /// <summary>
    /// Base of a module's localization class: holds its service and the attached property that
    /// keeps an element's subscriber alive.
    /// </summary>
    public class LocalizationClassTemplate<TLocalizationKeyEnum>
    {
        protected static ILocalizationService _service;

        public static readonly DependencyProperty SubscriberProperty = DependencyProperty.RegisterAttached(
            "Subscriber", typeof(LocalizationSubscriber<TLocalizationKeyEnum>), typeof(LocalizationClassTemplate<TLocalizationKeyEnum>));
    }

    /// <summary>
    /// Sets a localized text on a property again whenever the language of its module changes.
    /// </summary>
    public class LocalizationSubscriber<TLocalizationKeyEnum>
    {
        private readonly object _target;
        private readonly ILocalizationService _service;
        private readonly PropertyInfo _property;
        private readonly TLocalizationKeyEnum _kind;

        public LocalizationSubscriber(object target, ILocalizationService service, PropertyInfo property, TLocalizationKeyEnum kind)
        {
            _target = target;
            _service = service;
            _property = property;
            _kind = kind;
            LocalizationServiceTemplate<TLocalizationKeyEnum>.LanguageChangedEvent += (s, e) => _property?.SetValue(_target, _service.GetLocalizationString(_kind));
        }
    }

    /// <summary>
    /// Switches the language of every registered module (the shell and each plug-in) together.
    /// </summary>
    public class LocalizationManager
    {
        private readonly List<ILocalizationService> _services = new List<ILocalizationService>();

        /// <summary>
        /// The languages that every registered module has.
        /// </summary>
        public ObservableCollection<string> Languages { get; } = new ObservableCollection<string>();

        public string CurrentLanguage => _services.FirstOrDefault()?.CurrentLanguage;

        public void Register(ILocalizationService service)
        {
            _services.Add(service);
            foreach (var language in Languages.Except(service.Languages).ToList())
                Languages.Remove(language);
            if (_services.Count == 1)
                foreach (var language in service.Languages)
                    Languages.Add(language);
        }

        public void SetLanguage(string language)
        {
            if (!Languages.Contains(language))
                return;
            foreach (var service in _services)
                service.SetLanguage(language);
        }
    }
}
