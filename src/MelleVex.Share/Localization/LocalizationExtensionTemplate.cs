/*
 * A WPF markup extension that returns the localized string for the enum key in Kind. For a real
 * target element, it also attaches a LocalizationSubscriber to that element, built from the target
 * object, the target property, the service and the key.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace MelleVex.Share.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public class LocalizationExtensionTemplate<TLocalizationKeyEnum> : MarkupExtension
    {
        private ILocalizationService _localizationService;
        public LocalizationExtensionTemplate(ILocalizationService localizationService) 
        {
            _localizationService = localizationService;
        }

        public TLocalizationKeyEnum Kind { get; set; }
        
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target)
            {
                object targetObject = target.TargetObject;
                Type targetObjectType = target.TargetObject.GetType();
                PropertyInfo targetProperty = targetObjectType.GetProperty(target.TargetProperty.ToString());

                // Template-shared targets (type name ending in SharedDp) and a bare
                // FrameworkElement get the extension itself back. WPF then evaluates it again when
                // the template is applied to a real element.
                if (targetObjectType.Name.EndsWith("SharedDp") || targetObjectType == typeof(FrameworkElement))
                    return this;

                var subscriber = new LocalizationSubscriber<TLocalizationKeyEnum>(targetObject, _localizationService, targetProperty, Kind);
                (targetObject as DependencyObject).SetValue(LocalizationClassTemplate<TLocalizationKeyEnum>.SubscriberProperty, subscriber);
                return _localizationService.GetLocalizationString(Kind);
            }
            // Reached when the service provider offers no IProvideValueTarget.
            throw new InvalidOperationException();
        }

    }
}
