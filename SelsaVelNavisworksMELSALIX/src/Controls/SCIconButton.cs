/*
 * Extends a WPF Button with one bindable Geometry, IconData (null by default), and makes WPF look
 * up its default style by this type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelsaVel.Navisworks.MELSALIX.Controls
{
    public class SCIconButton : Button
    {
        public static readonly DependencyProperty IconDataProperty =
            DependencyProperty.Register("IconData", typeof(Geometry), typeof(SCIconButton), new PropertyMetadata(null));

        static SCIconButton()
        {
            // Without this override, Button's style key would apply and the control would render
            // as a plain button.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SCIconButton), new FrameworkPropertyMetadata(typeof(SCIconButton)));
        }

        public Geometry IconData
        {
            get => (Geometry)GetValue(IconDataProperty);
            set => SetValue(IconDataProperty, value);
        }
    }
}
