/*
 * A bold WPF TextBlock whose font size and colour follow two dependency properties, Size and
 * Color. Changing either one runs UI__label__apply through the shared change callback, which
 * rewrites both FontSize and Foreground.
 */
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace Calvetor.UI.Components.Label;

/// <summary>
/// Label and heading control in the dark cyan theme, used for headings of every level and for
/// plain descriptive text.
/// </summary>
public sealed class Calvetor_label : TextBlock
{
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size),
            typeof(Calvetor_label_size),
            typeof(Calvetor_label),
            new PropertyMetadata(Calvetor_label_size.medium, UI__label__property_changed)
        );

    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(
            nameof(Color),
            typeof(Calvetor_label_color),
            typeof(Calvetor_label),
            new PropertyMetadata(Calvetor_label_color.standard, UI__label__property_changed)
        );

    public Calvetor_label()
    {
        FontWeight = FontWeights.Bold;
        VerticalAlignment = VerticalAlignment.Center;
        // Property-changed callbacks do not fire for default values, so this call gives a new
        // label its size-14 cyan look.
        UI__label__apply();
    }

    public Calvetor_label_size Size
    {
        get => (Calvetor_label_size)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Calvetor_label_color Color
    {
        get => (Calvetor_label_color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    private static void UI__label__property_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
    {
        var UI__label = (Calvetor_label)Dependency_object;
        UI__label.UI__label__apply();
    }

    private void UI__label__apply()
    {
        // Any Size other than small, large or very_large, including medium, falls to 14; a
        // FontSize set directly on the label is overwritten whenever Size or Color changes.
        FontSize = Size switch
        {
            Calvetor_label_size.small => 12,
            Calvetor_label_size.large => 18,
            Calvetor_label_size.very_large => 26,
            _ => 14
        };

        // Only red_light gives red; standard and any other value give cyan, with a new brush built
        // on each call.
        Foreground = Color == Calvetor_label_color.red_light
            ? new Media.SolidColorBrush(Media.Color.FromRgb(255, 70, 70))
            : new Media.SolidColorBrush(Media.Color.FromRgb(73, 217, 255));
    }
}
