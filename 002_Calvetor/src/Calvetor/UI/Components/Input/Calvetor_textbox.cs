/*
 * A WPF TextBox with fixed dark brushes set in its constructor and a short red flash to draw the
 * eye. Make_textbox_blink_red_for_1_second alternates the red and normal brushes three times,
 * waiting 83 ms at each step, so one flash lasts about 3 × 2 × 83 = 498 ms.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace Calvetor.UI.Components.Input;

public sealed class Calvetor_textbox : TextBox
{
    public Calvetor_textbox()
    {
        MinHeight = 34;
        Padding = new Thickness(8, 6, 8, 6);
        Margin = new Thickness(4);
        Background = Background_normal;
        Foreground = Foreground_normal;
        CaretBrush = UI__brush(73, 217, 255);
        BorderBrush = Border_normal;
        SelectionBrush = UI__brush(20, 90, 119);
        BorderThickness = new Thickness(1);
        VerticalContentAlignment = VerticalAlignment.Center;
    }

    public async void Make_textbox_blink_red_for_1_second()
    {
        // A call made while a flash is running returns at once, so two flashes never interleave
        // their brush writes.
        if (isBlinking)
            return;

        isBlinking = true;

        try
        {
            // Blinks red three times in a row.
            for (int Index = 0; Index < 3; Index++)
            {
                Background = Blink_background_red;
                BorderBrush = Blink_border_red;
                await Task.Delay(83);

                Background = Background_normal;
                BorderBrush = Border_normal;
                await Task.Delay(83);
            }
        }
        finally
        {
            // Clearing the flag here lets the next call flash again; the brushes end as the normal
            // theme ones, replacing any Background or BorderBrush a caller had set.
            isBlinking = false;

            Background = Background_normal;
            BorderBrush = Border_normal;
        }
    }

    private static Media.SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
    {
        return new Media.SolidColorBrush(Media.Color.FromRgb(Red, Green, Blue));
    }


    private bool isBlinking = false;


    private static readonly Media.Brush Background_normal = UI__brush(8, 16, 29);
    private static readonly Media.Brush Foreground_normal = UI__brush(185, 243, 255);
    private static readonly Media.Brush Border_normal = UI__brush(20, 107, 147);

    private static readonly Media.Brush Blink_background_red = UI__brush(54, 10, 18);
    private static readonly Media.Brush Blink_border_red = UI__brush(178, 50, 72);
}
