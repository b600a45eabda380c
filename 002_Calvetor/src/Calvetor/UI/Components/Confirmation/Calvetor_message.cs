/*
 * Shows a modal message dialog with a single OK button, centred on the owner, and blocks until it
 * is closed. No result is reported. The layout matches the confirmation dialog except for a wider
 * window and a lone button placed directly in the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvetor.UI.Components.Button;
using Calvetor.UI.Components.Label;

namespace Calvetor.UI.Components.Confirmation;

public static class Calvetor_message
{
    public static void Show(Window The_owner, string The_title, string The_message)
    {
        Window dialog = new()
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

        Grid root = new()
        {
            Margin = new Thickness(14)
        };

        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Calvetor_label message_label = new()
        {
            Text = The_message,
            Size = Calvetor_label_size.medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = UI__brush(185, 243, 255)
        };

        // With no panel around it, the button is right-aligned by itself inside the auto row.
        Calvetor_button ok_button = new()
        {
            Content = "OK",
            Width = 92,
            Color = Calvetor_button_color.Blue_O__Blue_O,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Closes without setting DialogResult, because the caller gets no answer back.
        ok_button.Click += (_, _) =>
        {
            dialog.Close();
        };

        Grid.SetRow(message_label, 0);
        Grid.SetRow(ok_button, 1);

        root.Children.Add(message_label);
        root.Children.Add(ok_button);

        dialog.Content = root;

        // The return value is ignored. OK and the title bar close button have the same effect.
        dialog.ShowDialog();
    }

    private static SolidColorBrush UI__brush(byte Red, byte Green, byte Blue)
    {
        return new SolidColorBrush(Color.FromRgb(Red, Green, Blue));
    }
}
