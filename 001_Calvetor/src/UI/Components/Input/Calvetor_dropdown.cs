/*
 * Restyles a WPF ComboBox entirely in code: a Grid holds a ToggleButton that shows the current
 * selection and a Popup that lists the items. Both are tied to the combo box's IsDropDownOpen. The
 * toggle's binding is two-way, so clicking it opens or closes the list, and the popup shows or
 * hides to follow that value. The toggle has its own template, with a text arrow docked right and
 * the selection content on the left. Items get a container style carrying its own template, whose
 * background changes on hover and on selection. Templates and the item style are built anew in
 * each constructor, while the brushes are static and shared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;

namespace Calvetor.UI.Components.Input;

// This file contains the interface for the dropdown
public sealed class Calvetor_dropdown : ComboBox
{
    //Colours thats used for boxes
    private static readonly System.Windows.Media.Brush Background_normal  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 16, 29));
    private static readonly System.Windows.Media.Brush Background_hover  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 42, 68));
    private static readonly System.Windows.Media.Brush Border_normal  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 107, 147));
    private static readonly System.Windows.Media.Brush Text_normal  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 243, 255));
    private static readonly System.Windows.Media.Brush Accent  = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 217, 255));
    public Calvetor_dropdown()
    {
        // Height and MinHeight are both 34, so the closed box keeps a fixed height whatever its
        // content.
        Height = 34;
        MinHeight = 34;
        Margin = new Thickness(4);
        Padding = new Thickness(8, 6, 8, 6);
        Background = Background_normal;
        Foreground = Text_normal;
        BorderBrush = Border_normal;
        BorderThickness = new Thickness(1);

        OverridesDefaultStyle = true;
        // Setting the template in the constructor alongside OverridesDefaultStyle means no theme
        // template is applied for this control.
        Template = UI__dropdown__create_template();
        ItemContainerStyle = UI__dropdown__create_item_style();
    }

    //Builds the whole template for the droipdown
    private static ControlTemplate UI__dropdown__create_template()
    {
        var UI__dropdown_root = new FrameworkElementFactory(typeof(Grid));

        var UI__dropdown_toggle = new FrameworkElementFactory(typeof(ToggleButton));
        UI__dropdown_toggle.Name = "PART_ToggleButton";
        // Not focusable, so keyboard focus stays on the ComboBox rather than moving to the inner
        // button.
        UI__dropdown_toggle.SetValue(UIElement.FocusableProperty, false);
        // SelectionBoxItem is the ComboBox property holding what to display for the current
        // selection. The toggle's content mirrors it, and the toggle template passes that content
        // on to its presenter.
        UI__dropdown_toggle.SetValue(ContentControl.ContentProperty, new Binding("SelectionBoxItem")
        {
            RelativeSource = RelativeSource.TemplatedParent
        });
        // Two-way, so a click on the toggle writes IsDropDownOpen true. When the drop-down closes
        // by other means, the toggle's IsChecked follows back to false.
        UI__dropdown_toggle.SetValue(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen")
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Mode = BindingMode.TwoWay
        });
        UI__dropdown_toggle.SetValue(Control.TemplateProperty, UI__dropdown__create_toggle_template());
        UI__dropdown_root.AppendChild(UI__dropdown_toggle);

        var UI__dropdown_popup = new FrameworkElementFactory(typeof(Popup));
        // PART_Popup is the part name ComboBox looks up in its template to manage the drop-down.
        UI__dropdown_popup.Name = "PART_Popup";
        UI__dropdown_popup.SetValue(Popup.IsOpenProperty, new Binding("IsDropDownOpen")
        {
            RelativeSource = RelativeSource.TemplatedParent
        });
        // Opens directly below the Grid that contains it.
        UI__dropdown_popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        UI__dropdown_popup.SetValue(Popup.AllowsTransparencyProperty, true);
        UI__dropdown_popup.SetValue(UIElement.FocusableProperty, false);
        UI__dropdown_popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.None);

        var UI__dropdown_border = new FrameworkElementFactory(typeof(Border));
        UI__dropdown_border.SetValue(Border.BackgroundProperty, Background_normal);
        UI__dropdown_border.SetValue(Border.BorderBrushProperty, Border_normal);
        UI__dropdown_border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Binds the list's minimum width to the ComboBox's ActualWidth, so a combo box 200 wide
        // gets a list at least 200 wide, and wider only if items need it.
        UI__dropdown_border.SetValue(FrameworkElement.MinWidthProperty, new TemplateBindingExtension(ActualWidthProperty));

        var UI__dropdown_scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        // Lists taller than 260 scroll. The vertical bar is hidden, so scrolling is by wheel or
        // keyboard only.
        UI__dropdown_scroll.SetValue(FrameworkElement.MaxHeightProperty, 260.0);
        UI__dropdown_scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,
            ScrollBarVisibility.Hidden);
        UI__dropdown_scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,
            ScrollBarVisibility.Disabled);

        // ItemsPresenter is where the generated ComboBoxItems are placed.
        var UI__dropdown_items = new FrameworkElementFactory(typeof(ItemsPresenter));

        UI__dropdown_scroll.AppendChild(UI__dropdown_items);
        UI__dropdown_border.AppendChild(UI__dropdown_scroll);
        UI__dropdown_popup.AppendChild(UI__dropdown_border);
        UI__dropdown_root.AppendChild(UI__dropdown_popup);

        return new ControlTemplate(typeof(ComboBox))
        {
            VisualTree = UI__dropdown_root
        };
    }

    //Builds the dropdown cillapse toggle button
    private static ControlTemplate UI__dropdown__create_toggle_template()
    {
        var UI__dropdown_border = new FrameworkElementFactory(typeof(Border));
        UI__dropdown_border.Name = "ToggleBorder";
        UI__dropdown_border.SetValue(Border.BackgroundProperty, Background_normal);
        UI__dropdown_border.SetValue(Border.BorderBrushProperty, Border_normal);
        UI__dropdown_border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var UI__dropdown_panel = new FrameworkElementFactory(typeof(DockPanel));
        UI__dropdown_panel.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0));

        var UI__dropdown_arrow = new FrameworkElementFactory(typeof(TextBlock));
        // The arrow is the plain letter v, drawn bold in the accent brush.
        UI__dropdown_arrow.SetValue(TextBlock.TextProperty, "v");
        UI__dropdown_arrow.SetValue(TextBlock.ForegroundProperty, Accent);
        UI__dropdown_arrow.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        UI__dropdown_arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            HorizontalAlignment.Center);
        UI__dropdown_arrow.SetValue(FrameworkElement.VerticalAlignmentProperty,
            VerticalAlignment.Center);
        UI__dropdown_arrow.SetValue(FrameworkElement.WidthProperty, 22.0);
        // Docked right. The content presenter is appended after it and, as the DockPanel's last
        // child, fills the remaining width.
        UI__dropdown_arrow.SetValue(DockPanel.DockProperty, Dock.Right);

        var UI__dropdown_content = new FrameworkElementFactory(typeof(ContentPresenter));
        // Takes the toggle's Content, which is bound to the ComboBox's SelectionBoxItem,
        // completing the chain from selection to display.
        UI__dropdown_content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        UI__dropdown_content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        UI__dropdown_content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // Not hit-testable, so clicks on the selection text fall through to the toggle and still
        // open the list.
        UI__dropdown_content.SetValue(UIElement.IsHitTestVisibleProperty, false);
        // Sets an inherited foreground so plain text inside the presenter uses the label brush.
        UI__dropdown_content.SetValue(TextElement.ForegroundProperty, Text_normal);

        // The order matters: the arrow must come before the content, because the last child is the
        // one that fills.
        UI__dropdown_panel.AppendChild(UI__dropdown_arrow);
        UI__dropdown_panel.AppendChild(UI__dropdown_content);
        UI__dropdown_border.AppendChild(UI__dropdown_panel);

        var UI__dropdown_toggle_template = new ControlTemplate(typeof(ToggleButton))
        {
            VisualTree = UI__dropdown_border
        };

        var UI__dropdown_hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // Targets the named border, so only the closed box's background changes on hover.
        UI__dropdown_hover.Setters.Add(new Setter(Border.BackgroundProperty, Background_hover, "ToggleBorder"));

        UI__dropdown_toggle_template.Triggers.Add(UI__dropdown_hover);
        return UI__dropdown_toggle_template;
    }

    //Builds dropodown items 
    private static Style UI__dropdown__create_item_style()
    {
        // Applied as ItemContainerStyle, so every ComboBoxItem starts with these values and the
        // template added at the end.
        var UI__dropdown_style = new Style(typeof(ComboBoxItem))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, Background_normal),
                new Setter(Control.ForegroundProperty, Text_normal),
                new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7))
            }
        };

        var UI__dropdown_template = new ControlTemplate(typeof(ComboBoxItem));

        var UI__dropdown_item_border = new FrameworkElementFactory(typeof(Border));
        UI__dropdown_item_border.Name = "ItemBorder";
        // The border draws the item's Background property, so triggers that set Background on the
        // item show up here.
        UI__dropdown_item_border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

        var UI__dropdown_item_content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The item's Padding becomes the content's margin, 8 by 7 from the style.
        UI__dropdown_item_content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));

        UI__dropdown_item_border.AppendChild(UI__dropdown_item_content);
        UI__dropdown_template.VisualTree = UI__dropdown_item_border;

        var UI__dropdown_hover = new Trigger
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        // No TargetName, so this sets the ComboBoxItem's own Background, which reaches the border
        // through the template binding.
        UI__dropdown_hover.Setters.Add(new Setter(Control.BackgroundProperty, Background_hover));
        UI__dropdown_template.Triggers.Add(UI__dropdown_hover);

        // Listed after the hover trigger, so when an item is both hovered and selected the
        // selected brush wins.
        var UI__dropdown_selected = new Trigger
        {
            Property = ComboBoxItem.IsSelectedProperty,
            Value = true
        };
        UI__dropdown_selected.Setters.Add(new Setter(Control.BackgroundProperty,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(14, 42, 61))));
        UI__dropdown_template.Triggers.Add(UI__dropdown_selected);

        UI__dropdown_style.Setters.Add(new Setter(Control.TemplateProperty, UI__dropdown_template));
        return UI__dropdown_style;
    }
}
