/*
 * Builds themed WPF context menus and menu items in code. Create returns a ContextMenu templated
 * as one border around an ItemsPresenter, with the border bound to the menu's own brushes,
 * thickness and padding. Create_item returns a MenuItem whose style swaps in a template that shows
 * only the header and lightens while highlighted. Callers add the items to the menu themselves,
 * and every call builds a fresh template or style around the four shared brushes.
 */
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace Calvetor.UI.Components.DropDown;

/// <summary>
/// Builds the dropdown and context menus in the dark cyan theme; the backgrounds of the menu and
/// its items are all defined here.
/// </summary>
public static class Calvetor_dropdown_menu
{
    /// <summary>
    /// Every menu and item built here shares these brushes; while an item is highlighted, its
    /// trigger swaps in Background_hover.
    /// </summary>
    private static readonly Media.Brush Background_normal = new Media.SolidColorBrush(Media.Color.FromRgb(8, 16, 29));
    private static readonly Media.Brush Background_hover = new Media.SolidColorBrush(Media.Color.FromRgb(10, 42, 68));
    private static readonly Media.Brush Border_normal = new Media.SolidColorBrush(Media.Color.FromRgb(20, 107, 147));
    private static readonly Media.Brush Text_normal = new Media.SolidColorBrush(Media.Color.FromRgb(185, 243, 255));

    public static ContextMenu Create()
    {
        // No drop shadow is drawn; the one-pixel border and four-pixel padding show only because
        // the template binds them onto its border.
        return new ContextMenu
        {
            Background = Background_normal,
            BorderBrush = Border_normal,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            HasDropShadow = false,
            Template = UI__dropdown_menu__create_template()
        };
    }

    public static MenuItem Create_item(string The_header)
    {
        // The header, brushes and padding set here are local values, which outrank the style's
        // identical setters, so the style contributes only its template.
        return new MenuItem
        {
            Header = The_header,
            Foreground = Text_normal,
            Background = Background_normal,
            Padding = new Thickness(12, 7, 18, 7),
            MinWidth = 150,
            Style = UI__dropdown_menu__item_style()
        };
    }

    private static Style UI__dropdown_menu__item_style()
    {
        var UI__style = new Style(typeof(MenuItem));
        UI__style.Setters.Add(new Setter(MenuItem.ForegroundProperty, Text_normal));
        UI__style.Setters.Add(new Setter(MenuItem.BackgroundProperty, Background_normal));
        UI__style.Setters.Add(new Setter(MenuItem.PaddingProperty, new Thickness(12, 7, 18, 7)));

        // The template draws only the Header, with no icon, check mark, shortcut text or submenu
        // popup; RecognizesAccessKey lets an underscore mark an access key, so "_Open" shows Open
        // with O as its key.
        var UI__template = new ControlTemplate(typeof(MenuItem));
        var UI__border = new FrameworkElementFactory(typeof(Border));
        UI__border.Name = "MenuItemBorder";
        UI__border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(MenuItem.BackgroundProperty));
        UI__border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(MenuItem.PaddingProperty));

        var UI__presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        UI__presenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        UI__presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        UI__presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

        UI__border.AppendChild(UI__presenter);
        UI__template.VisualTree = UI__border;

        var UI__hover_trigger = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
        // Targeting the border by name lets the trigger override its template binding while
        // highlighted, so the item's local Background need not change.
        UI__hover_trigger.Setters.Add(new Setter(MenuItem.BackgroundProperty, Background_hover, "MenuItemBorder"));
        UI__template.Triggers.Add(UI__hover_trigger);

        UI__style.Setters.Add(new Setter(MenuItem.TemplateProperty, UI__template));

        return UI__style;
    }

    private static ControlTemplate UI__dropdown_menu__create_template()
    {
        var UI__template = new ControlTemplate(typeof(ContextMenu));
        var UI__border = new FrameworkElementFactory(typeof(Border));
        UI__border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ContextMenu.BackgroundProperty));
        UI__border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(ContextMenu.BorderBrushProperty));
        UI__border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(ContextMenu.BorderThicknessProperty));
        UI__border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(ContextMenu.PaddingProperty));

        var UI__items = new FrameworkElementFactory(typeof(ItemsPresenter));
        UI__items.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        UI__border.AppendChild(UI__items);

        UI__template.VisualTree = UI__border;
        return UI__template;
    }
}
