#nullable disable
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvetor.UI.Components.Shell;

//This file contains the interface for the footer.

public sealed class Calvetor_shell_footer : Border
{
    //The colors of the footer.
    private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
    private static readonly Brush Separator = UI__shell__brush(3, 8, 14);

    public Calvetor_shell_footer()
    {
        //Set the background.
        Background = Background_normal;
        //Set the border.
        BorderBrush = Separator;
        // Only the top edge gets the 1-pixel separator, which sets the footer off from the content
        // above it.
        BorderThickness = new System.Windows.Thickness(0, 1, 0, 0);
    }

    private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue)
    {
        var UI__shell_brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
        // Freezing makes the brush read-only, so one static instance can be shared by every footer
        // and used from any thread.
        UI__shell_brush.Freeze();
        return UI__shell_brush;
    }
}
