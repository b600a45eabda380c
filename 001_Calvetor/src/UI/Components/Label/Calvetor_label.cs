/*
 * A bold, vertically centred TextBlock whose font size and foreground come from two dependency
 * properties, Size and Color. Both properties share one change callback that reapplies both values
 * together, and the constructor applies them once as well. Size maps small to 12, large to 18,
 * very_large to 26 and anything else to 14. Color gives red_light one brush and every other value
 * another.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvetor.UI.Components.Label;

//This file contains the interface of the label.
public sealed class Calvetor_label : TextBlock
{
    //Label size property.
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(Calvetor_label_size), typeof(Calvetor_label),
        new PropertyMetadata(Calvetor_label_size.medium, UI__label__property_changed));
    //Label color property.
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Calvetor_label_color), typeof(Calvetor_label),
        new PropertyMetadata(Calvetor_label_color.standard, UI__label__property_changed));

    /// <summary>
    /// Setting Size runs the shared callback only when the value actually changes.
    /// </summary>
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

    /// <summary>
    /// Values set directly on FontSize or Foreground are overwritten whenever Size or Color
    /// changes.
    /// </summary>
    public Calvetor_label()
    {
        FontWeight = FontWeights.Bold;
        VerticalAlignment = VerticalAlignment.Center;
        // Defaults do not raise the change callback, so without this call a new label would not
        // get the 14 size and standard colour.
        UI__label__apply();
    }

    //Calls apply when the label properties change.
    private static void UI__label__property_changed(DependencyObject Dependency_object, DependencyPropertyChangedEventArgs Event_args)
    {
        ((Calvetor_label)Dependency_object).UI__label__apply();
    }

    //Applies the label changes.
    private void UI__label__apply()
    {
        //Font sizes.
        FontSize = Size switch
        {
            Calvetor_label_size.small => 12,
            Calvetor_label_size.large => 18,
            Calvetor_label_size.very_large => 26,
            _ => 14
        };

        //Label colors.
        Foreground = Color == Calvetor_label_color.red_light
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 70, 70))
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 217, 255));
    }
}
