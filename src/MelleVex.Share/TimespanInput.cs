/*
 * An editable time span control: four integer parts (Days, Hours, Minutes, Seconds) are composed
 * into TimeSpan, which is clamped between MinTimeSpan and MaxTimeSpan and written back into the
 * parts, and TimeSpanString gives compact text such as 1d5m. A templated button toggles
 * IsPopupOpened; while it is open the control captures the mouse over its subtree, and a press
 * outside, capture lost to an outside element, or Escape closes it. With EffectAfterPopupClosed
 * set, part edits made while open are held until the popup closes. The instance field loop keeps
 * the part and TimeSpan callbacks from recomposing from half-updated parts while they rewrite each
 * other.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MelleVex.Share
{
    [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [TemplatePart(Name = "PART_Button", Type = typeof(Button))]
    public class TimespanInput : Control
    {
        private Popup _popup;
        private Button _button;
        /// <summary>
        /// Binds two-way by default so a close from inside the control reaches a bound source; the
        /// change handler takes or releases mouse capture and commits held part edits on close.
        /// </summary>
        public static readonly DependencyProperty IsPopupOpenedProperty = DependencyProperty.Register("IsPopupOpened", typeof(bool), typeof(TimespanInput), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsDropDownOpenChanged));

        /// <summary>
        /// Parts carry no range check, so Seconds can be set to 90; composing then normalises that
        /// to 1 minute 30 seconds.
        /// </summary>
        public static readonly DependencyProperty DaysProperty = DependencyProperty.Register("Days", typeof(int), typeof(TimespanInput), new PropertyMetadata(0, SinglePropertyChangedCallback));
        public static readonly DependencyProperty HoursProperty = DependencyProperty.Register("Hours", typeof(int), typeof(TimespanInput), new PropertyMetadata(0, SinglePropertyChangedCallback));
        public static readonly DependencyProperty MinutesProperty = DependencyProperty.Register("Minutes", typeof(int), typeof(TimespanInput), new PropertyMetadata(0, SinglePropertyChangedCallback));
        public static readonly DependencyProperty SecondsProperty = DependencyProperty.Register("Seconds", typeof(int), typeof(TimespanInput), new PropertyMetadata(0, SinglePropertyChangedCallback));

        public static readonly DependencyProperty TimeSpanProperty = DependencyProperty.Register("TimeSpan", typeof(TimeSpan), typeof(TimespanInput), new PropertyMetadata(default(TimeSpan), TimeSpanPropertyChangedCallback, TimeSpanCoerceValueCallback));
        /// <summary>
        /// The minimum defaults to one second; a null maximum means no upper clamp.
        /// </summary>
        public static readonly DependencyProperty MinTimeSpanProperty = DependencyProperty.Register("MinTimeSpan", typeof(TimeSpan?), typeof(TimespanInput), new PropertyMetadata(new TimeSpan(0, 0, 1), MinTimeSpanPropertyChangedCallback, MinTimeSpanCoerceValueCallback));
        public static readonly DependencyProperty MaxTimeSpanProperty = DependencyProperty.Register("MaxTimeSpan", typeof(TimeSpan?), typeof(TimespanInput), new PropertyMetadata(null, MaxTimeSpanPropertyChangedCallback, MaxTimeSpanCoerceValueCallback));

        /// <summary>
        /// Re-entry flag between the callbacks. TimeSpanPropertyChangedCallback raises it before
        /// writing each part that differs, so that part's SinglePropertyChangedCallback clears it
        /// and returns instead of composing a TimeSpan from parts not yet rewritten.
        /// </summary>
        internal bool loop = false;

        /// <summary>
        /// Read-only to callers; only this class writes it, through the key.
        /// </summary>
        private static readonly DependencyPropertyKey TimeSpanStringPropertyKey = DependencyProperty.RegisterReadOnly("TimeSpanString", typeof(string), typeof(TimespanInput), new PropertyMetadata("0s"));

        public static readonly DependencyProperty TimeSpanStringProperty = TimeSpanStringPropertyKey.DependencyProperty;

        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TimespanInput), new PropertyMetadata(TextAlignment.Right));


        /// <summary>
        /// When true, part changes made while the popup is open leave TimeSpan untouched until the
        /// popup closes.
        /// </summary>
        public static readonly DependencyProperty EffectAfterPopupClosedProperty = DependencyProperty.Register("EffectAfterPopupClosed", typeof(bool), typeof(TimespanInput), new PropertyMetadata(true));

        static TimespanInput()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TimespanInput), new FrameworkPropertyMetadata(typeof(TimespanInput)));

            // Handlers registered with true also run for events a child already marked handled, so
            // for example Escape still closes the popup after an inner element consumed the key.
            EventManager.RegisterClassHandler(typeof(TimespanInput), Keyboard.LostKeyboardFocusEvent, new RoutedEventHandler(OnLostKeyboardFocus), true);
            EventManager.RegisterClassHandler(typeof(TimespanInput), Keyboard.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
            EventManager.RegisterClassHandler(typeof(TimespanInput), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown), true);
            EventManager.RegisterClassHandler(typeof(TimespanInput), Mouse.LostMouseCaptureEvent, new MouseEventHandler(OnLostMouseCapture));
            EventManager.RegisterClassHandler(typeof(TimespanInput), Mouse.PreviewMouseDownOutsideCapturedElementEvent, new MouseButtonEventHandler(OnMoseDownOutsideCapturedElement), true);
        }

        /// <summary>
        /// While the popup is open, focus moving to an element outside this control's tree, or to
        /// one whose exact runtime type is Control, is pulled back to the control.
        /// </summary>
        private static void OnLostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            var ctrl = (TimespanInput)sender;
            if (ctrl.IsPopupOpened)
            {
                // Focus that left every element (FocusedElement null) is pulled back as well.
                if (Keyboard.FocusedElement?.GetType() == typeof(Control))
                    Keyboard.Focus(ctrl);
                else if (!IsDescendant(ctrl, (DependencyObject)Keyboard.FocusedElement))
                    Keyboard.Focus(ctrl);
            }
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            var ctrl = (TimespanInput)sender;

            if (e.Key == Key.Escape)
            {
                ctrl.Close();
            }
        }

        /// <summary>
        /// Raised when a press lands outside the element holding capture; when that element is this
        /// control, the popup closes.
        /// </summary>
        private static void OnMoseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
        {
            var ctrl = (TimespanInput)sender;
            if (Mouse.Captured == ctrl && e.OriginalSource == ctrl)
            {
                ctrl.Close();
            }
        }

        /// <summary>
        /// A press inside gives the control focus unless focus is already within it, and marking it
        /// handled stops normal handlers on ancestors from seeing it.
        /// </summary>
        private static void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            var ctrl = (TimespanInput)sender;

            if (!ctrl.IsKeyboardFocusWithin)
            {
                ctrl.Focus();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs when the control or something inside it loses capture to another element or to
        /// none. If the control itself lost it, the popup closes only when no element took capture.
        /// If a descendant released it while the popup is open and nothing holds capture, the
        /// control recaptures its subtree so outside presses keep being detected. A loss from
        /// outside the control's tree closes the popup.
        /// </summary>
        private static void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            var ctrl = (TimespanInput)sender;
            if (Mouse.Captured != ctrl)
            {
                if (e.OriginalSource == ctrl)
                {
                    if (Mouse.Captured == null || !IsDescendant(ctrl, e.OriginalSource as DependencyObject))
                    {
                        ctrl.Close();
                    }
                    return;
                }

                if (IsDescendant(ctrl, e.OriginalSource as DependencyObject))
                {
                    if (ctrl.IsPopupOpened && Mouse.Captured == null)
                    {
                        Mouse.Capture(ctrl, CaptureMode.SubTree);
                        e.Handled = true;
                    }
                }
                else
                {
                    ctrl.Close();
                }
            }
        }

        /// <summary>
        /// Walks upward from node and returns true only on meeting reference; a null node gives
        /// false. Parents come from FindParent, and a popup root is crossed to its Popup's
        /// PlacementTarget, so content shown in a popup counts as inside the element the popup is
        /// placed against.
        /// </summary>
        internal static bool IsDescendant(DependencyObject reference, DependencyObject node)
        {
            bool isDescendant = false;
            while (node != null)
            {
                if (object.ReferenceEquals(node, reference))
                {
                    isDescendant = true;
                    break;
                }

                // Matched by type name and read through reflection on its Parent property; a Popup
                // without a PlacementTarget sets node to null and ends the walk with false.
                if (node.GetType().Name == "PopupRoot")
                {
                    node = ((node.GetType().GetProperty("Parent").GetValue(node)) as Popup).PlacementTarget;
                }
                else
                {
                    node = TimespanInput.FindParent(node);
                }
            }

            return isDescendant;
        }

        /// <summary>
        /// Visual and Visual3D nodes use the visual parent; content elements use
        /// ContentOperations.GetParent and then, for framework content elements, the logical
        /// Parent; any other node gives null, which stops IsDescendant's walk.
        /// </summary>
        internal static DependencyObject FindParent(DependencyObject o)
        {
            DependencyObject dependencyObject = (DependencyObject)(o as System.Windows.Media.Visual) ?? o as System.Windows.Media.Media3D.Visual3D;
            ContentElement contentElement = dependencyObject == null ? o as ContentElement : null;
            if (contentElement != null)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null)
                {
                    return parent;
                }

                FrameworkContentElement frameworkContentElement = contentElement as FrameworkContentElement;
                if (frameworkContentElement != null)
                {
                    return frameworkContentElement.Parent;
                }
            }
            else if (dependencyObject != null)
            {
                return System.Windows.Media.VisualTreeHelper.GetParent(dependencyObject);
            }
            return null;
        }

        public override void OnApplyTemplate()
        {
            _popup = this.GetTemplateChild("PART_Popup") as Popup;
            _button = this.GetTemplateChild("PART_Button") as Button;
            _button.Click += Button_Click;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IsPopupOpened = !IsPopupOpened;
        }


        /// <summary>
        /// SetCurrentValue changes the value without replacing a binding or local value, so a
        /// two-way binding stays attached and receives false.
        /// </summary>
        private void Close()
        {
            if (IsPopupOpened)
                SetCurrentValue(IsPopupOpenedProperty, false);
        }

        public bool IsPopupOpened
        {
            get => (bool)GetValue(IsPopupOpenedProperty);
            set => SetValue(IsPopupOpenedProperty, value);
        }

        /// <summary>
        /// Before the control is loaded nothing happens: no capture is taken and held edits are not
        /// committed. Opening captures the mouse for the whole subtree so outside presses are seen;
        /// closing first runs the part callback, which now finds the popup closed and composes
        /// TimeSpan from the held parts, then releases capture.
        /// </summary>
        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (TimespanInput)d;
            if (!ctrl.IsLoaded) return;

            if ((bool)e.NewValue)
            {
                Mouse.Capture(ctrl, CaptureMode.SubTree);
            }
            else
            {
                SinglePropertyChangedCallback(d, e);
                ctrl.ReleaseMouseCapture();
            }
        }

        public int Days
        {
            get => (int)GetValue(DaysProperty);
            set => SetValue(DaysProperty, value);
        }

        public int Hours
        {
            get => (int)GetValue(HoursProperty);
            set => SetValue(HoursProperty, value);
        }

        public int Minutes
        {
            get => (int)GetValue(MinutesProperty);
            set => SetValue(MinutesProperty, value);
        }

        public int Seconds
        {
            get => (int)GetValue(SecondsProperty);
            set => SetValue(SecondsProperty, value);
        }

        /// <summary>
        /// Shared handler for all four parts. The first branch consumes a pending skip set by
        /// TimeSpanPropertyChangedCallback; otherwise it raises the flag for this pass. Composing
        /// sets TimeSpan, whose coercion and change callback rewrite the parts in normalised form.
        /// </summary>
        private static void SinglePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as TimespanInput;

            if (ctrl.loop == false)
            {
                ctrl.loop = true;
            }
            else
            {
                ctrl.loop = false;
                return;
            }

            // Held edit: the flag is dropped and TimeSpan stays as it was until closing calls this
            // again.
            if (ctrl.EffectAfterPopupClosed && ctrl.IsPopupOpened)
            {
                ctrl.loop = false;
                return;
            }

            // E.g. with MinTimeSpan 1s and TimeSpan 1s, setting Seconds to 0 composes zero,
            // coercion returns 1s, so the call below puts Seconds back to 1.
            var timeSpan = ctrl.TimeSpan;
            ctrl.TimeSpan = new TimeSpan(ctrl.Days, ctrl.Hours, ctrl.Minutes, ctrl.Seconds);
            // A value coerced back to the current one raises no change, so the parts are
            // rewritten from it here.
            if (ctrl.TimeSpan == timeSpan) TimeSpanPropertyChangedCallback(d, e);
            ctrl.TimeSpanString = ctrl.GetTimeSpanString();
        }

        public TimeSpan TimeSpan
        {
            get => (TimeSpan)GetValue(TimeSpanProperty);
            set
            {
                SetValue(TimeSpanProperty, value);
            }
        }

        /// <summary>
        /// Clamps to MinTimeSpan first and MaxTimeSpan second, each only when set, so if the
        /// minimum ever exceeded the maximum, the maximum would win.
        /// </summary>
        private static object TimeSpanCoerceValueCallback(DependencyObject d, object baseValue)
        {
            var ctrl = d as TimespanInput;
            var value = (TimeSpan)baseValue;
            if (ctrl.MinTimeSpan != null)
            {
                if (ctrl.MinTimeSpan.Value > value)
                {
                    value = ctrl.MinTimeSpan.Value;
                }
            }
            if (ctrl.MaxTimeSpan != null)
            {
                if (ctrl.MaxTimeSpan.Value < value)
                {
                    value = ctrl.MaxTimeSpan.Value;
                }
            }
            return value;
        }

        /// <summary>
        /// Clearing the flag first means a call entered from a part edit leaves no skip behind when
        /// every part already matches; e.g. TimeSpan 4s and Seconds set to 5 gives 5s with all
        /// parts equal, and the next edit still runs. Hours come out below 24, with Days taking the
        /// rest.
        /// </summary>
        private static void TimeSpanPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = d as TimespanInput;

            if (ctrl.loop) ctrl.loop = false;

            if (ctrl.Seconds != ctrl.TimeSpan.Seconds) ctrl.loop = true;
            ctrl.Seconds = ctrl.TimeSpan.Seconds;

            if (ctrl.Minutes != ctrl.TimeSpan.Minutes) ctrl.loop = true;
            ctrl.Minutes = ctrl.TimeSpan.Minutes;

            if (ctrl.Hours != ctrl.TimeSpan.Hours) ctrl.loop = true;
            ctrl.Hours = ctrl.TimeSpan.Hours;

            if (ctrl.Days != ctrl.TimeSpan.Days) ctrl.loop = true;
            ctrl.Days = ctrl.TimeSpan.Days;

            ctrl.TimeSpanString = ctrl.GetTimeSpanString();

        }


        public TimeSpan? MinTimeSpan
        {
            get => (TimeSpan?)GetValue(MinTimeSpanProperty);
            set => SetValue(MinTimeSpanProperty, value);
        }

        /// <summary>
        /// Keeps the minimum no larger than a set maximum: with MaxTimeSpan 10 minutes, setting 15
        /// minutes stores 10. A null value passes through.
        /// </summary>
        private static object MinTimeSpanCoerceValueCallback(DependencyObject d, object baseValue)
        {
            var ctrl = d as TimespanInput;
            if (ctrl.MaxTimeSpan == null)
            {
                return baseValue;
            }
            if (!(baseValue is TimeSpan))
            {
                return baseValue;
            }
            var value = (TimeSpan)baseValue;
            if (value > ctrl.MaxTimeSpan)
            {
                return ctrl.MaxTimeSpan;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Raising the minimum above the current value pulls TimeSpan up to it; a null minimum
        /// leaves TimeSpan as is.
        /// </summary>
        private static void MinTimeSpanPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null) return;
            var ctrl = d as TimespanInput;
            var value = (TimeSpan)e.NewValue;
            if (ctrl.TimeSpan < value)
            {
                ctrl.TimeSpan = value;
            }
        }

        public TimeSpan? MaxTimeSpan
        {
            get => (TimeSpan?)GetValue(MaxTimeSpanProperty);
            set => SetValue(MaxTimeSpanProperty, value);
        }

        /// <summary>
        /// Mirror of the minimum check: a maximum below a set minimum is raised to it, e.g. minimum
        /// 1s and maximum 0 stores 1s.
        /// </summary>
        private static object MaxTimeSpanCoerceValueCallback(DependencyObject d, object baseValue)
        {
            var ctrl = d as TimespanInput;
            if (ctrl.MinTimeSpan == null)
            {
                return baseValue;
            }
            if (!(baseValue is TimeSpan) || !((baseValue as TimeSpan?) < ctrl.MinTimeSpan))
            {
                return baseValue;
            }
            return ctrl.MinTimeSpan;
        }

        /// <summary>
        /// Lowering the maximum below the current value pulls TimeSpan down to it; a null maximum
        /// leaves it as is.
        /// </summary>
        private static void MaxTimeSpanPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null) return;
            var ctrl = d as TimespanInput;
            var value = (TimeSpan)e.NewValue;
            if (ctrl.TimeSpan > value)
            {
                ctrl.TimeSpan = value;
            }
        }

        /// <summary>
        /// Appends only positive parts in day, hour, minute, second order with no separators, so 1
        /// day 0 hours 5 minutes 0 seconds gives 1d5m; when nothing is appended the result is 0s,
        /// matching the property default.
        /// </summary>
        private string GetTimeSpanString()
        {
            StringBuilder sb = new StringBuilder();

            if (Days > 0)
            {
                sb.Append($"{Days}d");
            }
            if (Hours > 0)
            {
                sb.Append($"{Hours}h");
            }
            if (Minutes > 0)
            {
                sb.Append($"{Minutes}m");
            }
            if (Seconds > 0)
            {
                sb.Append($"{Seconds}s");
            }

            if (sb.Length == 0)
            {
                return "0s";
            }

            return sb.ToString();
        }

        public string TimeSpanString
        {
            get => (string)GetValue(TimeSpanStringProperty);
            private set => SetValue(TimeSpanStringPropertyKey, value);
        }

        public TextAlignment TextAlignment
        {
            get => (TextAlignment)GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        public bool EffectAfterPopupClosed
        {
            get => (bool)GetValue(EffectAfterPopupClosedProperty);
            set => SetValue(EffectAfterPopupClosedProperty, value);
        }
    }
}
