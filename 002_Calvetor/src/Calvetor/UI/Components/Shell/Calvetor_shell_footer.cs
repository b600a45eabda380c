namespace Calvetor.UI.Components.Shell {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;


    public sealed class Calvetor_shell_footer : System.Windows.Controls.Border {
        public Calvetor_shell_footer() {
            Background = Background_normal;
            BorderBrush = Separator;
            // A single line along the top edge separates the footer from the content above it.
            BorderThickness = new Thickness(0, 1, 0, 0);
        }

        /// <summary>
        /// Frozen brushes can be shared by every footer instance and used on any thread.
        /// </summary>
        private static SolidColorBrush UI__shell__brush(byte Red, byte Green, byte Blue) {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Background_normal = UI__shell__brush(16, 44, 72);
        private static readonly Brush Separator = UI__shell__brush(3, 8, 14);
    }
}
