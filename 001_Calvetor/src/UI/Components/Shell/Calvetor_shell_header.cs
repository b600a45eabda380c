#nullable disable
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvetor.UI.Components.Shell;

//This file contains the interface for the header.

public sealed class Calvetor_shell_header : Border
{
    //The colors of the header.
    private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
    private static readonly Brush Separator = UI__shell__brush(3, 8, 14);

    public Calvetor_shell_header()
    {
        //Set the background.
        Background = Background_normal;
        //Set the border.
        BorderBrush = Separator;
        // Only the bottom edge gets the 1-pixel separator, which sets the header off from the
        // content below it.
        BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
    }

    private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue)
    {
        var UI__shell_brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
        // Freezing makes the brush read-only, so one static instance can be shared by every header
        // and used from any thread.
        UI__shell_brush.Freeze();
        return UI__shell_brush;
    }
}
