namespace Calvetor.UI.Components.Input {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Media;


    public sealed class Calvetor_dropdown : System.Windows.Controls.ComboBox {
        public Calvetor_dropdown() {
            // The fixed height of 34 matches the checkbox's minimum height, so the two line up in
            // a row.
            Height = 34;
            MinHeight = 34;
            Margin = new Thickness(4);
            Padding = new Thickness(8, 6, 8, 6);
            Background = Background_normal;
            Foreground = Text_normal;
            BorderBrush = Border_normal;
            BorderThickness = new Thickness(1);
            OverridesDefaultStyle = true;
            Template = UI__dropdown__create_template();
            ItemContainerStyle = UI__dropdown__create_item_style();
        }

        private static ControlTemplate UI__dropdown__create_template() {
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            // ComboBox looks up the parts named PART_ToggleButton and PART_Popup in its template,
            // so these names must stay exactly as they are.
            toggle.Name = "PART_ToggleButton";
            // The toggle cannot take focus, so keyboard focus and key handling stay on the
            // ComboBox itself.
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(ContentControl.ContentProperty, new Binding("SelectionBoxItem") { RelativeSource = RelativeSource.TemplatedParent });
            // TwoWay lets a click on the toggle open or close the list. The same binding also
            // unchecks the toggle when the list closes another way.
            toggle.SetValue(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
            toggle.SetValue(Control.TemplateProperty, UI__dropdown__create_toggle_template());
            root.AppendChild(toggle);

            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup));
            popup.Name = "PART_Popup";
            popup.SetValue(Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.None);

            FrameworkElementFactory popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, Background_normal);
            popupBorder.SetValue(Border.BorderBrushProperty, Border_normal);
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            // TemplatedParent here is the ComboBox, so the open list is never narrower than the
            // closed control.
            popupBorder.SetValue(FrameworkElement.MinWidthProperty, new TemplateBindingExtension(FrameworkElement.ActualWidthProperty));

            FrameworkElementFactory scroller = new FrameworkElementFactory(typeof(ScrollViewer));
            // Long lists scroll inside a list at most 260 units high. The scroll bar is hidden but
            // mouse-wheel scrolling still works.
            scroller.SetValue(FrameworkElement.MaxHeightProperty, 260.0);
            scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);

            FrameworkElementFactory items = new FrameworkElementFactory(typeof(ItemsPresenter));
            scroller.AppendChild(items);
            popupBorder.AppendChild(scroller);
            popup.AppendChild(popupBorder);
            root.AppendChild(popup);

            ControlTemplate template = new ControlTemplate(typeof(ComboBox));
            template.VisualTree = root;
            return template;
        }

        private static ControlTemplate UI__dropdown__create_toggle_template() {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ToggleBorder";
            border.SetValue(Border.BackgroundProperty, Background_normal);
            border.SetValue(Border.BorderBrushProperty, Border_normal);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            // Clicks pass through the content to the toggle, so clicking the selected text also
            // opens the list.
            content.SetValue(UIElement.IsHitTestVisibleProperty, false);
            content.SetValue(TextElement.ForegroundProperty, Text_normal);

            FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "v");
            arrow.SetValue(TextBlock.ForegroundProperty, Accent);
            arrow.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.WidthProperty, 22.0);
            arrow.SetValue(DockPanel.DockProperty, Dock.Right);

            // The arrow is added first with Dock.Right because a DockPanel's last child fills the
            // space that is left, and that space goes to the content.
            dock.AppendChild(arrow);
            dock.AppendChild(content);
            border.AppendChild(dock);

            ControlTemplate template = new ControlTemplate(typeof(ToggleButton));
            template.VisualTree = border;

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "ToggleBorder"));
            template.Triggers.Add(hoverTrigger);

            return template;
        }

        private static Style UI__dropdown__create_item_style() {
            // Styles each list entry with the same dark background and light text as the closed
            // control.
            Style style = new Style(typeof(ComboBoxItem));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Background_normal));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Text_normal));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7)));

            ControlTemplate template = new ControlTemplate(typeof(ComboBoxItem));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ItemBorder";
            // The item's Background is bound here so that the style's default color and both
            // triggers below reach the visible border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.AppendChild(content);

            template.VisualTree = border;

            Trigger hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Background_hover));
            template.Triggers.Add(hoverTrigger);

            // This trigger comes after the hover trigger, so when an item is both hovered and
            // selected the selected color wins. Later triggers take precedence in WPF.
            Trigger selectedTrigger = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(14, 42, 61))));
            template.Triggers.Add(selectedTrigger);

            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        private static readonly Brush Background_normal = new SolidColorBrush(Color.FromRgb(8, 16, 29));
        private static readonly Brush Background_hover = new SolidColorBrush(Color.FromRgb(10, 42, 68));
        private static readonly Brush Border_normal = new SolidColorBrush(Color.FromRgb(20, 107, 147));
        private static readonly Brush Text_normal = new SolidColorBrush(Color.FromRgb(185, 243, 255));
        private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(73, 217, 255));
    }
}
