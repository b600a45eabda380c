/*
 * A styled text box that can flash red to flag a problem. The constructor applies the dark
 * palette. The blink method swaps Background and BorderBrush between the red and normal brushes
 * three times and ends on the normal ones.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvetor.UI.Components.Input
{
    public sealed class Calvetor_textbox : TextBox
    {
        private static readonly Brush Background_normal = UI__brush(8, 16, 29);
        private static readonly Brush Foreground_normal = UI__brush(185, 243, 255);
        private static readonly Brush Border_normal = UI__brush(20, 107, 147);
        private static readonly Brush Blink_background_red = UI__brush(54, 10, 18);
        private static readonly Brush Blink_border_red = UI__brush(178, 50, 72);

        /// <summary>
        /// Stays true for the length of a blink, so overlapping calls return at once instead of
        /// interleaving colors.
        /// </summary>
        private bool isBlinking;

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

        /// <summary>
        /// Each await resumes on the calling context, so call this from the UI thread that owns the
        /// control. Three cycles of two 83 ms delays take about 498 ms.
        /// </summary>
        public async void Make_textbox_blink_red_for_1_second()
        {
            if (isBlinking)
                return;

            isBlinking = true;

            try
            {
                for (int UI__index = 0; UI__index < 3; UI__index++)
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
                // Runs even if an await throws, clearing the flag and restoring the normal
                // brushes. Any Background or BorderBrush set by other code during the blink is
                // overwritten here.
                isBlinking = false;
                Background = Background_normal;
                BorderBrush = Border_normal;
            }
        }

        private static SolidColorBrush UI__brush(byte UI_red, byte UI_green, byte UI_blue)
        {
            return new SolidColorBrush(Color.FromRgb(UI_red, UI_green, UI_blue));
        }
    }
}
