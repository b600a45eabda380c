/*
 * Restyles a WPF CheckBox by giving it a template built in code: a horizontal StackPanel holding a
 * fixed 22 by 22 bordered square and a ContentPresenter for the caption. The constructor sets
 * layout defaults and then installs a template from the static factory method.
 * OverridesDefaultStyle keeps the theme style from supplying its own template. Two template
 * triggers drive the visuals: IsChecked true reveals the named check mark, and mouse-over swaps
 * the square's background. The five static brushes are shared by every instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvetor.UI.Components.Input;

//This file contains the interface for the checkbox
public sealed class Calvetor_checkbox : CheckBox
{
    //Colors for the checkbox
    private static readonly System.Windows.Media.Brush Background_normal  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 16, 29));
    private static readonly System.Windows.Media.Brush Background_hover  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 42, 68));
    private static readonly System.Windows.Media.Brush Border_normal  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
    private static readonly System.Windows.Media.Brush Text_normal  = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 243, 255));
    private static readonly System.Windows.Media.Brush Check_normal = new SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 217, 255));
    public Calvetor_checkbox()
    {
        MinHeight = 34;
        Margin = new Thickness(4);
        Padding = new Thickness(0);
        Foreground = Text_normal;
        VerticalContentAlignment = VerticalAlignment.Center;
        Cursor = System.Windows.Input.Cursors.Hand;
        OverridesDefaultStyle = true;
        // Each construction calls the factory, so every checkbox gets its own newly built
        // ControlTemplate.
        Template = UI__checkbox__create_template();
    }

    //Builds the template for the box.
    private static ControlTemplate UI__checkbox__create_template()
    {
        var UI__checkbox_root = new FrameworkElementFactory(typeof(StackPanel));
        UI__checkbox_root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        UI__checkbox_root.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var UI__checkbox_box = new FrameworkElementFactory(typeof(Border));
        // This name must match the TargetName of the hover setter below; if one is renamed without
        // the other, that setter cannot find its element.
        UI__checkbox_box.Name = "CheckBoxBorder";
        UI__checkbox_box.SetValue(FrameworkElement.WidthProperty, 22.0);
        UI__checkbox_box.SetValue(FrameworkElement.HeightProperty, 22.0);
        UI__checkbox_box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        UI__checkbox_box.SetValue(Border.BackgroundProperty, Background_normal);
        UI__checkbox_box.SetValue(Border.BorderBrushProperty, Border_normal);
        UI__checkbox_box.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var UI__checkbox_mark = new FrameworkElementFactory(typeof(Path));
        // Must match the TargetName used by the IsChecked trigger's setter.
        UI__checkbox_mark.Name = "CheckMark";
        // A two-segment polyline whose coordinates are in the border's local space, so they stay
        // inside the 22 by 22 square.
        UI__checkbox_mark.SetValue(Path.DataProperty, System.Windows.Media.Geometry.Parse("M 5 11 L 9 15 L 17 6"));
        UI__checkbox_mark.SetValue(Shape.StrokeProperty, Check_normal);
        UI__checkbox_mark.SetValue(Shape.StrokeThicknessProperty, 2.6);
        UI__checkbox_mark.SetValue(Shape.StrokeStartLineCapProperty, System.Windows.Media.PenLineCap.Round);
        UI__checkbox_mark.SetValue(Shape.StrokeEndLineCapProperty, System.Windows.Media.PenLineCap.Round);
        // Collapsed by default, so both unchecked (false) and indeterminate (null) show an empty
        // square. Only IsChecked equal to true matches the trigger that makes the mark visible.
        UI__checkbox_mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        UI__checkbox_box.AppendChild(UI__checkbox_mark);

        var UI__checkbox_text = new FrameworkElementFactory(typeof(ContentPresenter));
        UI__checkbox_text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Lets an underscore in string content act as an access key, as the stock CheckBox does.
        UI__checkbox_text.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

        UI__checkbox_root.AppendChild(UI__checkbox_box);
        UI__checkbox_root.AppendChild(UI__checkbox_text);

        var UI__checkbox_template = new ControlTemplate(typeof(CheckBox))
        {
            VisualTree = UI__checkbox_root
        };

        var UI__checkbox_check = new Trigger
        {
            Property = CheckBox.IsCheckedProperty,
            Value = true
        };
        UI__checkbox_check.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
        UI__checkbox_template.Triggers.Add(UI__checkbox_check);

        var UI__checkbox_hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // Only the square's background changes on hover; the caption is left as it is.
        UI__checkbox_hover.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "CheckBoxBorder"));
        UI__checkbox_template.Triggers.Add(UI__checkbox_hover);

        return UI__checkbox_template;
    }
}
