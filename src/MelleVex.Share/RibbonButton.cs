/*
 * A Button subclass that adds an ICon dependency property, untyped and null by default, and points
 * its default style key at its own type so a theme style keyed on RibbonButton supplies its look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelleVex.Share
{
    public class RibbonButton : Button
    {
        public static readonly DependencyProperty IConProperty;

        static RibbonButton()
        {
            IConProperty = DependencyProperty.Register("ICon", typeof(object), typeof(RibbonButton), new PropertyMetadata(null));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(RibbonButton), new FrameworkPropertyMetadata(typeof(RibbonButton)));
        }

        public object ICon
        {
            get => GetValue(IConProperty);
            set => SetValue(IConProperty, value);
        }
    }
}
