/*
 * Builds and shows a modal Yes/Cancel dialog in code and reports which button closed it. Show
 * creates a fixed-size, non-resizable window centered on its owner. It lays out a wrapping message
 * label above a right-aligned row of two buttons, then blocks in ShowDialog until the window
 * closes. Each button's Click handler sets DialogResult, and that value becomes the result
 * returned to the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvetor.UI.Components.Label;
using Calvetor.UI.Components.Button;

namespace Calvetor.UI.Components.Confirmation
{
    public static class Calvetor_confirmation
    {
        /// <summary>
        /// Each call returns a new brush, so no brush instance is shared between dialogs.
        /// </summary>
        private static SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
        {
            return new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
        }

        /// <summary>
        /// The_owner must be a window that has already been shown, because WPF throws when Owner is
        /// set to a window that never was.
        /// </summary>
        public static bool Show(Window The_owner, string The_title, string The_message)
        {
            Window dialog = new Window
            {
                Title = The_title,
                Width = 480,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = The_owner,
                ResizeMode = ResizeMode.NoResize,
                Background = UI__brush(5, 9, 18),
                Foreground = UI__brush(73, 217, 255)
            };

            Grid dialog_content = new Grid { Margin = new Thickness(14) };
            // The star row takes whatever height the auto-sized button row leaves, so the fixed
            // 170-pixel window decides how much wrapped message text fits.
            dialog_content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dialog_content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Calvetor_label message_label = new Calvetor_label
            {
                Text = The_message,
                Size = Calvetor_label_size.medium,
                TextWrapping = TextWrapping.Wrap,
                Foreground = UI__brush(185, 243, 255)
            };

            StackPanel button_panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            Calvetor_button yes_button = new Calvetor_button
            {
                Content = "Yes",
                Width = 92,
                Color = Calvetor_button_color.Red_R__Red_R
            };
            // DialogResult set on a window opened with ShowDialog is what ShowDialog returns, and
            // this handler is the only path to a true result.
            yes_button.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };

            Calvetor_button no_button = new Calvetor_button
            {
                Content = "Cancel",
                Width = 92,
                Color = Calvetor_button_color.Blue_O__Blue_O
            };
            // Neither button is marked IsCancel or IsDefault, so Escape and Enter do nothing here
            // unless Calvetor_button sets them.
            no_button.Click += (_, _) => { dialog.DialogResult = false; dialog.Close(); };

            button_panel.Children.Add(yes_button);
            button_panel.Children.Add(no_button);

            Grid.SetRow(message_label, 0);
            Grid.SetRow(button_panel, 1);
            dialog_content.Children.Add(message_label);
            dialog_content.Children.Add(button_panel);

            dialog.Content = dialog_content;
            // ShowDialog returns a nullable bool, and comparing it with true maps both false and
            // null to false. Closing from the title bar therefore counts the same as Cancel.
            return dialog.ShowDialog() == true;
        }
    }
}
