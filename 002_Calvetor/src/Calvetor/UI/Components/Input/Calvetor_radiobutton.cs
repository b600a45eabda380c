/*
 * Draws a WPF radio button as a round selector followed by its content, with colours fixed in
 * code. The constructor turns off the theme's default style and installs the template built by
 * UI__radiobutton__create_template. That template's two triggers handle all state changes:
 * IsChecked shows the centre dot and IsMouseOver lightens the circle. The text colour comes from
 * the control's Foreground, which the content inherits.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Media = System.Windows.Media;

namespace Calvetor.UI.Components.Input;

/// <summary>
/// Radio button in the dark cyan theme: a round selector on a dark background that lightens on
/// hover and shows a cyan dot when checked.
/// </summary>
public sealed class Calvetor_radiobutton : RadioButton
{
    public Calvetor_radiobutton()
    {
        MinHeight = 34;
        Margin = new Thickness(4);
        Padding = new Thickness(0);
        Foreground = Text_normal;
        VerticalContentAlignment = VerticalAlignment.Center;
        Cursor = Cursors.Hand;
        // With OverridesDefaultStyle, the platform theme's style is skipped, so only the template
        // set below and the values here shape the control.
        OverridesDefaultStyle = true;

        // Dark background, cyan border, lighter on hover; when checked a cyan dot shows in the centre.
        Template = UI__radiobutton__create_template();
    }

    /// <summary>
    /// These brushes are written straight into the template rather than bound to Background or
    /// BorderBrush, so setting those properties on an instance does not recolour the circle.
    /// </summary>
    private static readonly Media.Brush Background_normal = new Media.SolidColorBrush(Media.Color.FromRgb(8, 16, 29));
    private static readonly Media.Brush Background_hover = new Media.SolidColorBrush(Media.Color.FromRgb(10, 42, 68));
    private static readonly Media.Brush Border_normal = new Media.SolidColorBrush(Media.Color.FromRgb(20, 107, 147));
    private static readonly Media.Brush Text_normal = new Media.SolidColorBrush(Media.Color.FromRgb(185, 243, 255));
    private static readonly Media.Brush Dot_normal = new Media.SolidColorBrush(Media.Color.FromRgb(73, 217, 255));

    /// <summary>
    /// Creates the radio button template; the round selector and the text are laid out side by
    /// side, and the hover and checked looks live in the template triggers.
    /// </summary>
    private static ControlTemplate UI__radiobutton__create_template()
    {
        var Root_panel = new FrameworkElementFactory(typeof(StackPanel));
        Root_panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        Root_panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var Outer_circle = new FrameworkElementFactory(typeof(Border));
        Outer_circle.Name = "OuterCircle";
        Outer_circle.SetValue(FrameworkElement.WidthProperty, 22.0);
        Outer_circle.SetValue(FrameworkElement.HeightProperty, 22.0);
        // A corner radius of 11, half of the 22-pixel width and height, turns the border into a
        // circle; the right margin of 8 spaces it from the content.
        Outer_circle.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        Outer_circle.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        Outer_circle.SetValue(Border.BackgroundProperty, Background_normal);
        Outer_circle.SetValue(Border.BorderBrushProperty, Border_normal);
        Outer_circle.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var Selected_dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        Selected_dot.Name = "SelectedDot";
        Selected_dot.SetValue(FrameworkElement.WidthProperty, 10.0);
        Selected_dot.SetValue(FrameworkElement.HeightProperty, 10.0);
        Selected_dot.SetValue(System.Windows.Shapes.Ellipse.FillProperty, Dot_normal);
        Selected_dot.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        Selected_dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The 10-pixel dot is centred in the circle and hidden by default; only the checked
        // trigger shows it.
        Selected_dot.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);

        Outer_circle.AppendChild(Selected_dot);

        var Content_presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        Content_presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // An underscore in the content marks an access key, so "_Yes" shows Yes with Y as its key.
        Content_presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

        Root_panel.AppendChild(Outer_circle);
        Root_panel.AppendChild(Content_presenter);

        var Radio_template = new ControlTemplate(typeof(RadioButton))
        {
            VisualTree = Root_panel
        };

        // The trigger matches only IsChecked true, so an unchecked or null (indeterminate) state
        // leaves the dot hidden.
        var Checked_trigger = new Trigger
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true
        };
        Checked_trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "SelectedDot"));
        Radio_template.Triggers.Add(Checked_trigger);

        // Hover applies whether or not the button is checked; the two triggers set different
        // elements, so both looks can show together.
        var Hover_trigger = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        Hover_trigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "OuterCircle"));
        Radio_template.Triggers.Add(Hover_trigger);

        return Radio_template;
    }
}
