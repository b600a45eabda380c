namespace Calvetor.UI.Components.Shell {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;


    public sealed class Calvetor_shell_header : System.Windows.Controls.Border {
        public Calvetor_shell_header() {
            Background = Background_normal;
            BorderBrush = Separator;
            // A single line along the bottom edge separates the header from the content below it.
            BorderThickness = new Thickness(0, 0, 0, 1);
        }

        private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
        private static readonly Brush Separator = UI__shell__brush(3, 8, 14);
    }
}
