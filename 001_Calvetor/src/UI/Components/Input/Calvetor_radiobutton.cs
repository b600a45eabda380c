/*
 * Defines a radio button drawn entirely by a template built in code: a 22-pixel circle with an
 * inner dot that appears when checked, followed by the content. The constructor sets sizing and
 * colors, turns off the theme style and installs a fresh template. The template's two triggers
 * show the dot while IsChecked is true and tint the circle while the pointer is over the control.
 * Checking and grouping behaviour stay those of the base RadioButton.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvetor.UI.Components.Input
{
    public sealed class Calvetor_radiobutton : RadioButton
    {
        private static readonly Brush Background_normal =
            new SolidColorBrush(Color.FromRgb(8, 16, 29));

        private static readonly Brush Background_hover =
            new SolidColorBrush(Color.FromRgb(10, 42, 68));

        private static readonly Brush Border_normal =
            new SolidColorBrush(Color.FromRgb(20, 107, 147));

        private static readonly Brush Text_normal =
            new SolidColorBrush(Color.FromRgb(185, 243, 255));

        private static readonly Brush Dot_normal =
            new SolidColorBrush(Color.FromRgb(73, 217, 255));

        public Calvetor_radiobutton()
        {
            MinHeight = 34;
            Margin = new Thickness(4);
            Padding = new Thickness(0);
            // Foreground reaches the content through property inheritance, because the template
            // does not bind it.
            Foreground = Text_normal;
            VerticalContentAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Hand;

            // Without this, the theme's RadioButton style would still apply its setters and
            // triggers alongside the template below.
            OverridesDefaultStyle = true;
            // Each instance gets its own template object, since the factory method runs once per
            // constructor call.
            Template = UI__radiobutton__create_template();
        }

        private static ControlTemplate UI__radiobutton__create_template()
        {
            // The root panel is a horizontal StackPanel, so the circle and the content sit side by
            // side.
            FrameworkElementFactory panel =
                new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory outer =
                new FrameworkElementFactory(typeof(Border));
            outer.Name = "OuterCircle";
            outer.SetValue(FrameworkElement.WidthProperty, 22.0);
            outer.SetValue(FrameworkElement.HeightProperty, 22.0);
            // A corner radius of 11, half the 22-pixel size, rounds the square border into a
            // circle. The right margin of 8 spaces it from the content.
            outer.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            outer.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            outer.SetValue(Border.BackgroundProperty, Background_normal);
            outer.SetValue(Border.BorderBrushProperty, Border_normal);
            outer.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory dot =
                new FrameworkElementFactory(typeof(Ellipse));
            dot.Name = "SelectedDot";
            // The 10-pixel dot is centered in the 20 pixels left inside the 1-pixel border,
            // leaving 5 pixels on every side.
            dot.SetValue(FrameworkElement.WidthProperty, 10.0);
            dot.SetValue(FrameworkElement.HeightProperty, 10.0);
            dot.SetValue(Shape.FillProperty, Dot_normal);
            dot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Collapsed is the template's default value, and the checked trigger outranks it. The
            // dot therefore shows only while IsChecked is true, and a null (indeterminate) state
            // leaves it hidden.
            dot.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            outer.AppendChild(dot);

            FrameworkElementFactory content =
                new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // With this set, an underscore in string content marks an access key instead of being
            // drawn.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            panel.AppendChild(outer);
            panel.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(RadioButton))
            {
                VisualTree = panel
            };

            Trigger checked_trigger = new Trigger
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            checked_trigger.Setters.Add(
                new Setter(UIElement.VisibilityProperty, Visibility.Visible, "SelectedDot"));
            template.Triggers.Add(checked_trigger);

            Trigger hover_trigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            // Targeting OuterCircle by name changes only the circle's fill, not the content beside
            // it.
            hover_trigger.Setters.Add(
                new Setter(Border.BackgroundProperty, Background_hover, "OuterCircle"));
            template.Triggers.Add(hover_trigger);

            return template;
        }
    }
}
