/*
 * Shows a modal notice with a single OK button and returns only after the user closes it. Show
 * builds the same dark window as the confirmation dialog, 40 pixels wider. A wrapping message
 * label sits in a star row above an auto-height row that holds the button. The call then blocks in
 * ShowDialog, and no result is reported, so OK and the title-bar close act the same.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvetor.UI.Components.Label;
using Calvetor.UI.Components.Button;

namespace Calvetor.UI.Components.Confirmation
{
    public static class Calvetor_message
    {
        private static SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
        {
            return new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
        }

        /// <summary>
        /// The Owner rule from Calvetor_confirmation applies here too: the owner must have been
        /// shown.
        /// </summary>
        public static void Show(Window The_owner, string The_title, string The_message)
        {
            Window dialog = new Window
            {
                Title = The_title,
                Width = 520,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = The_owner,
                ResizeMode = ResizeMode.NoResize,
                Background = UI__brush(5, 9, 18),
                Foreground = UI__brush(73, 217, 255)
            };

            Grid dialog_content = new Grid { Margin = new Thickness(14) };
            dialog_content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dialog_content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Calvetor_label message_label = new Calvetor_label
            {
                Text = The_message,
                Size = Calvetor_label_size.medium,
                TextWrapping = TextWrapping.Wrap,
                Foreground = UI__brush(185, 243, 255)
            };

            Calvetor_button ok_button = new Calvetor_button
            {
                Content = "OK",
                Width = 92,
                Color = Calvetor_button_color.Blue_O__Blue_O,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Close alone is enough here, since no DialogResult is read afterwards.
            ok_button.Click += (_, _) => dialog.Close();

            Grid.SetRow(message_label, 0);
            // The button sits directly in the grid's auto row, and its right alignment pushes it
            // to the row's right edge without a wrapping panel.
            Grid.SetRow(ok_button, 1);
            dialog_content.Children.Add(message_label);
            dialog_content.Children.Add(ok_button);

            dialog.Content = dialog_content;
            // The nullable result is dropped, and control returns to the caller once the window
            // closes by any route.
            dialog.ShowDialog();
        }
    }
}
