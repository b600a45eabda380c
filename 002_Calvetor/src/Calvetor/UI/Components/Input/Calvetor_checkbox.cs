namespace Calvetor.UI.Components.Input {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;


    public sealed class Calvetor_checkbox : System.Windows.Controls.CheckBox {
        public Calvetor_checkbox() {
            MinHeight = 34;
            Margin = new Thickness(4);
            Padding = new Thickness(0);
            Foreground = Text_normal;
            VerticalContentAlignment = VerticalAlignment.Center;
            Cursor = Cursors.Hand;
            // Without OverridesDefaultStyle, the theme style could replace this template and bring
            // back the system look.
            OverridesDefaultStyle = true;
            Template = UI__checkbox__create_template();
        }

        /// <summary>
        /// Builds the checkbox look: a 22-unit square box followed by the content. The tick is
        /// collapsed until IsChecked is true, and the box lightens on hover.
        /// </summary>
        private static ControlTemplate UI__checkbox__create_template() {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(Border));
            box.Name = "CheckBoxBorder";
            box.SetValue(FrameworkElement.WidthProperty, 22.0);
            box.SetValue(FrameworkElement.HeightProperty, 22.0);
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            box.SetValue(Border.BackgroundProperty, Background_normal);
            box.SetValue(Border.BorderBrushProperty, Border_normal);
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory mark = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            mark.Name = "CheckMark";
            // The tick is drawn in box coordinates, so its points stay within the 22 by 22 box.
            mark.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M 5 11 L 9 15 L 17 6"));
            mark.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Check_normal);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 2.6);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            mark.SetValue(System.Windows.Shapes.Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            // Collapsed rather than removed, so the checked trigger can show the tick by name. A
            // null or indeterminate IsChecked leaves it hidden.
            mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(mark);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Lets an underscore in the content text act as the access key for the checkbox.
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            panel.AppendChild(box);
            panel.AppendChild(content);

            ControlTemplate template = new ControlTemplate(typeof(CheckBox));
            template.VisualTree = panel;

            Trigger checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
            template.Triggers.Add(checkedTrigger);

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "CheckBoxBorder"));
            template.Triggers.Add(hoverTrigger);

            return template;
        }

        private static readonly Brush Background_normal = new SolidColorBrush(Color.FromRgb(8, 16, 29));
        private static readonly Brush Background_hover = new SolidColorBrush(Color.FromRgb(10, 42, 68));
        private static readonly Brush Border_normal = new SolidColorBrush(Color.FromRgb(20, 107, 147));
        private static readonly Brush Text_normal = new SolidColorBrush(Color.FromRgb(185, 243, 255));
        private static readonly Brush Check_normal = new SolidColorBrush(Color.FromRgb(73, 217, 255));
    }
}
