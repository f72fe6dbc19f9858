/*
 * A WPF control that holds a selection flag, description text and icon URI as dependency
 * properties, so they can be bound and styled. The properties are registered in the static
 * constructor, which also makes its default style be looked up by this type.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelleVex.Shell.Controls
{
    public class DeviceItem : Control
    {
        public static readonly DependencyProperty IsSelectedProperty;
        public static readonly DependencyProperty DescriptionProperty;
        public static readonly DependencyProperty IconSourceProperty;

        public bool IsSelected
        {
            // Unboxing is safe because the registered default is false, so the value is never
            // null.
            get => (bool) GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public Uri IconSource
        {
            get => (Uri)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        static DeviceItem()
        {
            IsSelectedProperty = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(DeviceItem), new PropertyMetadata(false));
            // The (object) cast picks the default-value overload; a bare null would be ambiguous
            // with the PropertyChangedCallback overload.
            DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(DeviceItem), new PropertyMetadata((object)null));
            IconSourceProperty = DependencyProperty.Register(nameof(IconSource), typeof(Uri), typeof(DeviceItem), new PropertyMetadata((object)null));

            // Without this override the control would use its base class's default style instead
            // of one keyed to DeviceItem.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DeviceItem), new FrameworkPropertyMetadata(typeof(DeviceItem)));
        }
    }
}
