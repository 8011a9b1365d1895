/*
 * Extends a WPF Button with six bindable values for its style to display: a percentage, a count, a
 * status brush, a unit label and two icon sources. The class holds no logic of its own. It only
 * registers dependency properties with defaults and keys its default style to its own type, so
 * layout and display come from that style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelsaVel.Navisworks.MELSALIX.Controls
{
    public class SCStatusIndicator : Button
    {
        /// <summary>
        /// Percentage starts at 10, not 0. No coercion or validation callback is registered, so any
        /// int, including negatives or values above 100, is stored as given.
        /// </summary>
        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register("Percentage", typeof(int), typeof(SCStatusIndicator), new PropertyMetadata(10));

        public static readonly DependencyProperty CountProperty =
            DependencyProperty.Register("Count", typeof(int), typeof(SCStatusIndicator), new PropertyMetadata(0));

        /// <summary>
        /// Brushes.Gray is a frozen, shared brush, so every indicator can use this one default
        /// instance.
        /// </summary>
        public static readonly DependencyProperty StatusBrushProperty =
            DependencyProperty.Register("StatusBrush", typeof(Brush), typeof(SCStatusIndicator), new PropertyMetadata(Brushes.Gray));

        public static readonly DependencyProperty IconDataProperty =
            DependencyProperty.Register("IconData", typeof(Geometry), typeof(SCStatusIndicator), new PropertyMetadata(null));

        /// <summary>
        /// The default unit text is "equipos", and no other property changes it.
        /// </summary>
        public static readonly DependencyProperty UnitLabelProperty =
            DependencyProperty.Register("UnitLabel", typeof(string), typeof(SCStatusIndicator), new PropertyMetadata("equipos"));

        /// <summary>
        /// A Geometry icon (IconData) and an ImageSource icon both exist. Neither is checked
        /// against the other, and both default to null.
        /// </summary>
        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register("IconSource", typeof(ImageSource), typeof(SCStatusIndicator), new PropertyMetadata(null));

        static SCStatusIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SCStatusIndicator), new FrameworkPropertyMetadata(typeof(SCStatusIndicator)));
        }

        public int Percentage
        {
            get => (int)GetValue(PercentageProperty);
            set => SetValue(PercentageProperty, value);
        }

        public int Count
        {
            get => (int)GetValue(CountProperty);
            set => SetValue(CountProperty, value);
        }

        public Brush StatusBrush
        {
            get => (Brush)GetValue(StatusBrushProperty);
            set => SetValue(StatusBrushProperty, value);
        }

        public Geometry IconData
        {
            get => (Geometry)GetValue(IconDataProperty);
            set => SetValue(IconDataProperty, value);
        }

        public string UnitLabel
        {
            get => (string)GetValue(UnitLabelProperty);
            set => SetValue(UnitLabelProperty, value);
        }

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }
    }
}
